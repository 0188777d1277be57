/*
 * Sends JSON requests and file uploads to one HTTPS server and checks the server's certificate
 * against its own CA list. Fetch and Upload split the location into method and path, build the
 * request and hand it to Send. Send adds the Accept and Authorization headers, runs the request
 * under a timeout on a lazily built HttpClient, and maps failures through MapException. That
 * client dials through OpenSocketAsync, so an override source address applies to every connection.
 * It validates through ValidateServerCertificate, which records in _certificateRejectedForCa why a
 * certificate was refused, and MapException reads that record. ResetConnection drops the client; a
 * change of the override source address calls it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    /// <summary>
    /// IRestFetcher over HTTPS (HttpClient). The server certificate must chain to the given CA
    /// certificate (custom root trust, no system roots) and match the host name; without a CA
    /// certificate every server certificate is taken, which only serves to fetch the CA itself,
    /// whose fingerprint the caller then checks. Connections leave from the override source
    /// address when one is set. The API version goes in the Accept header.
    /// </summary>
    public sealed class RestFetcher : IRestFetcher
    {
        /// <summary>
        /// Added to the connection timeout for uploads. With the default of 30 seconds, an upload
        /// may run for 150 seconds.
        /// </summary>
        private const int UploadExtraTimeoutSeconds = 120;

        private readonly Uri _baseUrl;
        private readonly X509Certificate2Collection _caCertificates;
        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
        private readonly int _connectionTimeoutSeconds;
        private readonly int _apiVersion;
        private readonly object _clientLock = new();
        private HttpClient _client;

        /// <summary>
        /// Set by the certificate check when it rejects: true when the CA is the reason.
        /// </summary>
        private bool? _certificateRejectedForCa;

        /// <param name="baseUrl">The server, e.g. https://controller:8443.</param>
        /// <param name="caCertificate">PEM (one or more certificates) or base64 DER; null only to fetch the CA.</param>
        /// <param name="overrideSrcIpProvider">Optional source address for the connections.</param>
        /// <param name="connectionTimeoutSeconds">Connect and request timeout.</param>
        /// <param name="apiVersion">Sent as "Accept: application/json; version=N".</param>
        public RestFetcher(Uri baseUrl, string caCertificate, OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeoutSeconds, int apiVersion)
        {
            _baseUrl = baseUrl;
            // A CA text that is set but cannot be read still gives a collection, not null.
            // Validation therefore stays on rather than falling back to accepting every
            // certificate.
            _caCertificates = caCertificate == null ? null : LoadCertificates(caCertificate);
            _overrideSrcIpProvider = overrideSrcIpProvider;
            _connectionTimeoutSeconds = connectionTimeoutSeconds > 0 ? connectionTimeoutSeconds : 30;
            _apiVersion = apiVersion;
            if (_overrideSrcIpProvider != null)
            {
                // A new override source address makes later requests open fresh sockets bound to
                // that address. Dispose removes this handler.
                _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
            }
        }

        public void Connect()
        {
            var host = _baseUrl.IdnHost;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_connectionTimeoutSeconds));
            _certificateRejectedForCa = null;
            try
            {
                // Connect uses its own socket and SslStream, outside HttpClient, so a successful
                // check leaves no pooled connection behind. The NetworkStream does not own the
                // socket, and the socket's using disposes it.
                using var socket = OpenSocketAsync(host, _baseUrl.Port, timeout.Token).GetAwaiter().GetResult();
                using var ssl = new SslStream(new NetworkStream(socket, false), false,
                    (_, certificate, chain, errors) => ValidateServerCertificate(certificate, chain, errors));
                // Only the handshake is done. The certificate callback decides acceptance, and any
                // failure, a refused certificate included, goes through MapException.
                ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, timeout.Token)
                    .GetAwaiter().GetResult();
                Log.Debug($"Connected to '{_baseUrl}'.");
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        public void ResetConnection()
        {
            HttpClient old;
            lock (_clientLock)
            {
                // The client is taken out under the lock and disposed after it. A concurrent
                // GetClient therefore builds a new client instead of returning the one being
                // disposed.
                old = _client;
                _client = null;
            }

            old?.Dispose();
        }

        public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout)
            where TOut : new()
        {
            var (method, path) = ParseLocation(location, HttpMethod.Get);
            using var request = new HttpRequestMessage(method, CreateUri(path));
            // Null data sends no body. Any other value is serialized as JSON, whatever the method.
            if (data != null)
            {
                request.Content = new StringContent(Serializer.ToJson(data), Encoding.UTF8, "application/json");
            }

            var body = Send(request, header, extraTimeout);
            // An empty or whitespace-only body, for example from a 204 answer, gives a new TOut
            // instead of a parse error.
            if (string.IsNullOrWhiteSpace(body))
            {
                return new TOut();
            }

            return Serializer.ToObject<TOut>(body);
        }

        public void Upload(string location, string filePath, AuthorizationHeader header)
        {
            var (method, path) = ParseLocation(location, HttpMethod.Post);
            using var file = File.OpenRead(filePath);
            var fileContent = new StreamContent(file);
            // The part is always labelled application/zip, whatever the file is, and is sent under
            // the name "file" with the file's own name.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            using var content = new MultipartFormDataContent { { fileContent, "file", Path.GetFileName(filePath) } };
            using var request = new HttpRequestMessage(method, CreateUri(path)) { Content = content };
            Send(request, header, UploadExtraTimeoutSeconds);
        }

        public void Dispose()
        {
            if (_overrideSrcIpProvider != null)
            {
                _overrideSrcIpProvider.OnOverrideSrcUpdated -= ResetConnection;
            }

            ResetConnection();
        }

        /// <summary>
        /// Returns the body of a 2xx answer; other statuses throw HttpException.FromStatus.
        /// </summary>
        private string Send(HttpRequestMessage request, AuthorizationHeader header, int extraTimeout)
        {
            request.Headers.Accept.ParseAdd($"application/json; version={_apiVersion}");
            if (!string.IsNullOrEmpty(header?.Authorization))
            {
                request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
            }

            // A negative extra time counts as zero. For example, a 30-second timeout with
            // extraTimeout 120 cancels after 150 seconds. The client's own Timeout is infinite, so
            // this token is the only limit on the request.
            using var timeout =
                new CancellationTokenSource(TimeSpan.FromSeconds(_connectionTimeoutSeconds + Math.Max(0, extraTimeout)));
            _certificateRejectedForCa = null;
            try
            {
                // ResponseContentRead makes Send return only after the whole body is buffered, so
                // the timeout bounds the download as well.
                using var response = GetClient().Send(request, HttpCompletionOption.ResponseContentRead, timeout.Token);
                using var reader = new StreamReader(response.Content.ReadAsStream(timeout.Token));
                var body = reader.ReadToEnd();
                var status = (int)response.StatusCode;
                Log.Debug($"{request.Method} {request.RequestUri?.PathAndQuery} -> {status}");
                // Redirects are not followed, so a 3xx answer also reaches this check and throws
                // like any other non-2xx status.
                if (status is < 200 or > 299)
                {
                    throw HttpException.FromStatus(status, body);
                }

                return body;
            }
            catch (HttpException)
            {
                // The status exception is rethrown as it is, so MapException does not wrap it.
                throw;
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        private Exception MapException(Exception e)
        {
            // A recorded certificate refusal takes precedence over the exception type, so a
            // refused certificate is reported as CertificateInvalidException rather than as a
            // connection failure.
            if (_certificateRejectedForCa is { } invalidCa)
            {
                return new CertificateInvalidException(invalidCa);
            }

            // Cancellation becomes a timeout IOException. HttpRequestException, SocketException
            // and AuthenticationException become an IOException that names the server's authority.
            // Other IOExceptions and all remaining exceptions pass through unchanged.
            return e switch
            {
                OperationCanceledException => new IOException($"Connection to '{_baseUrl.Authority}' timed out.", e),
                HttpRequestException or SocketException or AuthenticationException =>
                    new IOException($"Connection to '{_baseUrl.Authority}' failed: {e.Message}", e),
                IOException io => io,
                _ => e
            };
        }

        private HttpClient GetClient()
        {
            lock (_clientLock)
            {
                // Built on first use and kept until ResetConnection. It uses no proxy and follows
                // no redirects, and every new connection is dialed through OpenSocketAsync so that
                // the source address rule applies.
                return _client ??= new HttpClient(new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    UseProxy = false,
                    ConnectTimeout = TimeSpan.FromSeconds(_connectionTimeoutSeconds),
                    ConnectCallback = async (context, token) =>
                        new NetworkStream(await OpenSocketAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, token), true),
                    SslOptions = new SslClientAuthenticationOptions
                    {
                        RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                            ValidateServerCertificate(certificate, chain, errors)
                    }
                })
                {
                    Timeout = Timeout.InfiniteTimeSpan
                };
            }
        }

        /// <summary>
        /// Connects to the first reachable address of the host, from the override source address
        /// when one is set.
        /// </summary>
        private async Task<Socket> OpenSocketAsync(string host, int port, CancellationToken token)
        {
            var source = _overrideSrcIpProvider?.OverrideSrcIp;
            var localAddress = string.IsNullOrEmpty(source) ? null : IPAddress.Parse(source);
            var addresses = IPAddress.TryParse(host, out var address)
                ? new[] { address }
                : await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
            if (localAddress != null)
            {
                // With a source address, only remote addresses of its family are tried. For
                // example, an IPv4 source skips every IPv6 result; if none remain, a HostNotFound
                // SocketException is thrown.
                addresses = addresses.Where(a => a.AddressFamily == localAddress.AddressFamily).ToArray();
            }

            Exception lastError = null;
            foreach (var remote in addresses)
            {
                var socket = new Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    if (localAddress != null)
                    {
                        // Port 0 lets the system pick the local port while the local address stays
                        // fixed.
                        socket.Bind(new IPEndPoint(localAddress, 0));
                    }

                    await socket.ConnectAsync(new IPEndPoint(remote, port), token).ConfigureAwait(false);
                    return socket;
                }
                catch (Exception e)
                {
                    socket.Dispose();
                    // Only socket errors move on to the next address. Cancellation or any other
                    // error ends the attempt at once.
                    if (e is not SocketException)
                    {
                        throw;
                    }

                    lastError = e;
                }
            }

            throw lastError ?? new SocketException((int)SocketError.HostNotFound);
        }

        private bool ValidateServerCertificate(X509Certificate certificate, X509Chain presentedChain,
            SslPolicyErrors errors)
        {
            if (_caCertificates == null)
            {
                // Returns before any check, so _certificateRejectedForCa stays null and name
                // mismatches go unchecked too.
                return true;
            }

            if (certificate == null)
            {
                return Reject(false, "no server certificate");
            }

            // A copy built from the raw certificate data goes into a separate chain. The
            // platform's own trust decision is set aside, and only _caCertificates can anchor the
            // chain.
            using var serverCertificate = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(_caCertificates);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (presentedChain != null)
            {
                foreach (var element in presentedChain.ChainElements)
                {
                    // Intermediates the server sent are added as extra, untrusted certificates, so
                    // the chain can reach a listed CA through them.
                    chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
            }

            if (!chain.Build(serverCertificate))
            {
                var statuses = chain.ChainStatus.Select(s => s.Status).ToList();
                // UntrustedRoot or PartialChain means the chain did not end at a listed CA, and
                // that is recorded as a CA problem. Other failures, such as an expired
                // certificate, are recorded as false.
                var invalidCa = statuses.Any(s => s is X509ChainStatusFlags.UntrustedRoot or X509ChainStatusFlags.PartialChain);
                return Reject(invalidCa, string.Join(", ", statuses));
            }

            // Only the name check is taken from the platform's errors. Its chain errors are
            // ignored in favour of the custom chain built above.
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return Reject(false, "the certificate does not name the host");
            }

            return true;
        }

        private bool Reject(bool invalidCa, string reason)
        {
            Log.Warn($"Certificate of '{_baseUrl.Authority}' rejected: {reason}.");
            _certificateRejectedForCa = invalidCa;
            return false;
        }

        private Uri CreateUri(string path) => new Uri(_baseUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + path);

        /// <summary>
        /// "POST:/path" -> (POST, "/path"); "/path" -> (default, "/path").
        /// </summary>
        private static (HttpMethod, string) ParseLocation(string location, HttpMethod defaultMethod)
        {
            // Examples: "POST:/api/x" gives (POST, "/api/x") and "delete:/y" gives (DELETE, "/y").
            // "/a:b" starts with '/', so it keeps the default method and the whole text as its
            // path.
            var separator = location.IndexOf(':');
            if (location.StartsWith('/') || separator < 0)
            {
                return (defaultMethod, location);
            }

            return (new HttpMethod(location[..separator].ToUpperInvariant()), location[(separator + 1)..]);
        }

        private static X509Certificate2Collection LoadCertificates(string certificate)
        {
            var certificates = new X509Certificate2Collection();
            try
            {
                // A PEM marker selects PEM import of every certificate in the text. Otherwise the
                // whole text, trimmed, is read as one base64 DER certificate.
                if (certificate.Contains("-----BEGIN", StringComparison.Ordinal))
                {
                    certificates.ImportFromPem(certificate);
                }
                else
                {
                    certificates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.Trim())));
                }
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                // A read error is logged rather than thrown, so the constructor still completes.
                Log.Error($"The CA certificate cannot be read: {e.Message}");
            }

            if (certificates.Count == 0)
            {
                Log.Error("No CA certificate to check the server against; every server certificate is refused.");
            }

            return certificates;
        }
    }
}
