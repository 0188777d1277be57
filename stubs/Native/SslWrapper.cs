// STAND-IN for the native TLS shim library that the client calls through P/Invoke (Shared.Ssl.SslWrapper).
// A small working replacement on .NET's SslStream/TcpClient: TLS tunnels to the gateway with the client
// certificate and the gateway's CA, packet read/write on the tunnel, zlib pack/unpack, logging.
// DTLS, QUIC and the single-packet authorization (SPA) knock are not available here; the multi-user
// filter driver is absent (shim_mum_enable answers NO_DLL).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Shared.Vpn;

namespace Shared.Ssl
{
    public static class SslWrapper
    {
        public delegate void LogCallback(string text);

        public enum ShimLogLevel
        {
            Level0,
            Level1,
            Level2,
            Level3
        }

        public enum ShimMumResult
        {
            OK,
            NO_DLL
        }

        private const byte Uncompressed = 0x00;
        private const byte ZlibCompression = 0x02;
        private const int PacketHeaderSize = 4;

        private sealed class Tunnel
        {
            public TcpClient Client;
            public SslStream Stream;
            public readonly object WriteLock = new object();
        }

        private static readonly ConcurrentDictionary<uint, Tunnel> Tunnels = new ConcurrentDictionary<uint, Tunnel>();
        private static int _lastTunnel;
        private static LogCallback _logCallback;

        public static ShimMumResult shim_mum_enable() => ShimMumResult.NO_DLL;

        public static void shim_mum_add_mapping(string ip)
        {
        }

        public static void shim_mum_remove_mapping()
        {
        }

        public static string shim_get_ssl_version() => $".NET SslStream ({RuntimeInformation.FrameworkDescription})";

        public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level) => _logCallback = callback;

        public static void shim_log_device(string message)
        {
            if (_logCallback != null)
            {
                _logCallback(message);
            }
            else
            {
                Shared.Debug.Log.Info($"SHIM device: {message}");
            }
        }

        /// <summary>
        /// Opens a TLS tunnel to ip (or host when no ip is given) and port, presenting the client
        /// certificate of the base64 PKCS#12 and trusting only the CA certificates of the PEM. The
        /// gateway's name is checked only when a host name is given. Returns the tunnel handle, or 0
        /// with the error.
        /// </summary>
        public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool flag,
            bool dtls, bool quic, string p12, string ca, string spaMode, string spaName, string spaKey, string unknown,
            string clientVersion, out VpnDriverError error)
        {
            if (dtls || quic)
            {
                return Fail(VpnErrorCode.ConnectionFailed, $"{(dtls ? "DTLS" : "QUIC")} is not available", out error);
            }

            var caCertificates = new X509Certificate2Collection();
            try
            {
                caCertificates.ImportFromPem(ca ?? "");
            }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                caCertificates.Clear();
            }

            if (caCertificates.Count == 0)
            {
                return Fail(VpnErrorCode.BadCACertificate, "no CA certificate in the given PEM", out error);
            }

            SslStreamCertificateContext clientCertificate;
            try
            {
                var collection = X509CertificateLoader.LoadPkcs12Collection(Convert.FromBase64String(p12 ?? ""), null);
                X509Certificate2 leaf = null;
                foreach (var certificate in collection)
                {
                    leaf ??= certificate.HasPrivateKey ? certificate : null;
                }

                if (leaf == null)
                {
                    return Fail(VpnErrorCode.BadClientCertificate, "no client certificate with a private key", out error);
                }

                collection.Remove(leaf);
                clientCertificate = SslStreamCertificateContext.Create(leaf, collection, offline: true);
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                return Fail(VpnErrorCode.BadClientCertificate, $"client certificate: {e.Message}", out error);
            }

            var address = string.IsNullOrEmpty(ip) ? host : ip;
            var checkName = !string.IsNullOrEmpty(host);
            var rejected = VpnErrorCode.None;
            var client = new TcpClient();
            SslStream stream = null;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30));
                client.ConnectAsync(address, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                var chainPolicy = new X509ChainPolicy
                {
                    TrustMode = X509ChainTrustMode.CustomRootTrust,
                    RevocationMode = X509RevocationMode.NoCheck
                };
                chainPolicy.CustomTrustStore.AddRange(caCertificates);
                stream = new SslStream(client.GetStream(), false);
                stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = checkName ? host : address,
                    ClientCertificateContext = clientCertificate,
                    CertificateChainPolicy = chainPolicy,
                    RemoteCertificateValidationCallback = (_, _, _, errors) =>
                    {
                        if (!checkName)
                        {
                            errors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
                        }

                        rejected = errors == SslPolicyErrors.None ? VpnErrorCode.None
                            : errors == SslPolicyErrors.RemoteCertificateNameMismatch ? VpnErrorCode.ServerNameError
                            : VpnErrorCode.BadServerCertificate;
                        return rejected == VpnErrorCode.None;
                    }
                }, timeout.Token).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException
                                          or System.Security.Authentication.AuthenticationException or ArgumentException)
            {
                stream?.Dispose();
                client.Dispose();
                return Fail(rejected != VpnErrorCode.None ? rejected : VpnErrorCode.ConnectionFailed,
                    $"{name}: {address}:{port}: {e.Message}", out error);
            }

            var tunnel = (uint)Interlocked.Increment(ref _lastTunnel);
            Tunnels[tunnel] = new Tunnel { Client = client, Stream = stream };
            _logCallback?.Invoke($"tunnel {tunnel} to '{name}' {address}:{port} open ({stream.SslProtocol})");
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.None, Message = "" };
            return tunnel;
        }

        private static uint Fail(VpnErrorCode code, string message, out VpnDriverError error)
        {
            _logCallback?.Invoke($"connect failed: {message}");
            error = new VpnDriverError { VpnErrorCode = code, Message = message };
            return 0;
        }

        public static void shim_disconnect(uint tunnel)
        {
            if (Tunnels.TryRemove(tunnel, out var open))
            {
                open.Stream.Dispose();
                open.Client.Dispose();
                _logCallback?.Invoke($"tunnel {tunnel} closed");
            }
        }

        /// <summary>
        /// Sends the packet as it is: every packet starts with its own 4-byte header (type, subtype,
        /// 16-bit big-endian payload length), which delimits it on the TLS byte stream. Returns the
        /// bytes written, or -1.
        /// </summary>
        public static int shim_write(uint tunnel, byte[] packet, int length, int flags)
        {
            if (!Tunnels.TryGetValue(tunnel, out var open))
            {
                return -1;
            }

            try
            {
                lock (open.WriteLock)
                {
                    open.Stream.Write(packet, 0, length);
                    open.Stream.Flush();
                }

                return length;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the next whole packet (header and payload) of the tunnel into buffer; blocks until
        /// one arrives. Returns its length, or 0 when the tunnel is closed (or sends a packet larger
        /// than the buffer).
        /// </summary>
        internal static int shim_read(uint tunnel, byte[] buffer, int length)
        {
            if (!Tunnels.TryGetValue(tunnel, out var open) || length < PacketHeaderSize)
            {
                return 0;
            }

            try
            {
                open.Stream.ReadExactly(buffer, 0, PacketHeaderSize);
                var packetLength = PacketHeaderSize + (buffer[2] << 8 | buffer[3]);
                if (packetLength > length)
                {
                    shim_disconnect(tunnel);
                    return 0;
                }

                open.Stream.ReadExactly(buffer, PacketHeaderSize, packetLength - PacketHeaderSize);
                return packetLength;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Compresses source into destination at destinationOffset (0x02 = zlib, 0x00 = copy).
        /// Returns the packed length, or -1 when it does not fit or the method is unknown.
        /// </summary>
        public static int shim_pack(byte compression, byte[] source, int sourceLength, byte[] destination,
            int destinationOffset, int destinationLength)
        {
            byte[] packed;
            switch (compression)
            {
                case Uncompressed:
                    packed = source.AsSpan(0, sourceLength).ToArray();
                    break;
                case ZlibCompression:
                    var output = new MemoryStream();
                    using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
                    {
                        zlib.Write(source, 0, sourceLength);
                    }

                    packed = output.ToArray();
                    break;
                default:
                    return -1;
            }

            if (packed.Length > destinationLength || destinationOffset + packed.Length > destination.Length)
            {
                return -1;
            }

            packed.CopyTo(destination, destinationOffset);
            return packed.Length;
        }

        /// <summary>
        /// Decompresses source[sourceOffset..+sourceLength] into destination (0x02 = zlib, 0x00 =
        /// copy). Returns the unpacked length, or -1 on bad data, an unknown method or output larger
        /// than destinationLength.
        /// </summary>
        public static int shim_unpack(byte compression, byte[] source, int sourceOffset, int sourceLength,
            byte[] destination, int destinationLength)
        {
            var capacity = Math.Min(destinationLength, destination.Length);
            switch (compression)
            {
                case Uncompressed:
                    if (sourceLength > capacity)
                    {
                        return -1;
                    }

                    Array.Copy(source, sourceOffset, destination, 0, sourceLength);
                    return sourceLength;
                case ZlibCompression:
                    try
                    {
                        using var zlib = new ZLibStream(new MemoryStream(source, sourceOffset, sourceLength),
                            CompressionMode.Decompress);
                        var total = 0;
                        int read;
                        while (total < capacity && (read = zlib.Read(destination, total, capacity - total)) > 0)
                        {
                            total += read;
                        }

                        // Output that fills the destination must end there.
                        return total == capacity && zlib.ReadByte() != -1 ? -1 : total;
                    }
                    catch (InvalidDataException)
                    {
                        return -1;
                    }
                default:
                    return -1;
            }
        }
    }
}
