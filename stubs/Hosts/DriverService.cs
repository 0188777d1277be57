// Stand-in for the VPN driver service (a device's tunnel service) behind the client's
// `--driver service`: newline-delimited JSON-RPC 2.0 on a Unix domain socket. It opens one TLS tunnel per deployed site to its gateway with the deployed client
// certificate and CA, relays control messages both ways (send-to) and reports site statuses.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Hosts;

/// <summary>
/// Accepts connections on a Unix socket and serves each one on its own task until the socket is
/// disposed, deleting any file left at the path before binding and again on Dispose. Each
/// connection reads one JSON message per line, records every request with the host before acting on
/// it, and replies only when the request carries an id. A deploy call closes the connection's
/// existing tunnels and starts one reconnecting tunnel per usable site. Every status change resends
/// that connection's whole site status table, and gateway messages are relayed to the client as
/// send-to notifications.
/// </summary>
internal sealed class DriverService : IDisposable
{
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly CancellationTokenSource _stop = new();

    public string SocketPath { get; }

    public DriverService(StandInHosts hosts, string path)
    {
        SocketPath = path;
        File.Delete(path);
        _listener.Bind(new UnixDomainSocketEndPoint(path));
        _listener.Listen();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var socket = await _listener.AcceptAsync(_stop.Token);
                    _ = Task.Run(() => new Client(hosts, new NetworkStream(socket, true)).RunAsync(_stop.Token));
                }
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Dispose();
        File.Delete(SocketPath);
    }

    /// <summary>One connected client: its deployment, tunnels and site status table.</summary>
    private sealed class Client(StandInHosts hosts, NetworkStream stream)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly Dictionary<string, Tunnel> _tunnels = [];
        private readonly JsonObject _statuses = [];
        private string _deployed, _ip4, _ip6;

        public async Task RunAsync(CancellationToken token)
        {
            try
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = await reader.ReadLineAsync(token)) != null)
                    if (line.Trim().Length > 0)
                        await HandleAsync(JsonNode.Parse(line));
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or System.Text.Json.JsonException)
            {
            }
            Deploy(null);
        }

        private async Task HandleAsync(JsonNode message)
        {
            var method = Jwt.Str(message, "method");
            if (method == null)
                return; // an answer: nothing of ours waits for one
            var p = message["params"] is JsonArray a ? a : new JsonArray(message["params"]?.DeepClone());
            var first = p.Count > 0 ? p[0] : null;
            var recorded = p.DeepClone();
            if (method == "deploy" && recorded[0] is JsonObject config)
                config.Remove("client-certificate-p12");
            hosts.Record("driver." + method, null, recorded);
            JsonNode result = true;
            JsonObject error = null;
            switch (method)
            {
                case "hello":
                case "log-extra-info":
                case "disconnect": // informational: the client rebuilds its control channel itself
                    break;
                case "setloglevel":
                    result = 0;
                    break;
                case "deploy":
                    error = Deploy(first as JsonObject);
                    break;
                case "undeploy":
                    Deploy(null);
                    break;
                case "send-to":
                    var site = Jwt.Str(first, "siteId") ?? "";
                    Tunnel tunnel;
                    lock (_tunnels)
                        _tunnels.TryGetValue(site, out tunnel);
                    if (tunnel == null || !await tunnel.SendAsync(Jwt.Get(first, "message")?.ToJsonString() ?? "null"))
                        await NotifyAsync("send-to-error", "staticid", site);
                    break;
                default:
                    error = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
                    break;
            }
            if (message["id"] is { } id)
                await WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), [error == null ? "result" : "error"] = error ?? result });
        }

        /// <summary>
        /// Replaces the deployment (the same one is left alone; null = undeploy) and opens a tunnel per
        /// site; returns null or the error (code = VpnErrorCode).
        /// </summary>
        private JsonObject Deploy(JsonObject config)
        {
            var text = config?.ToJsonString();
            if (text == _deployed && config != null)
                return null;
            X509Certificate2 certificate = null, ca = null;
            try
            {
                if (config != null)
                {
                    certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(Jwt.Str(config, "clientCertificateP12")), null);
                    ca = X509Certificate2.CreateFromPem(Jwt.Str(config, "caCert"));
                }
            }
            catch (Exception e) when (e is FormatException or ArgumentException or System.Security.Cryptography.CryptographicException)
            {
                // VpnErrorCode BadClientCertificate (1) or BadCACertificate (3).
                return new JsonObject { ["code"] = certificate == null ? 1 : 3, ["message"] = "Bad certificate: " + e.Message };
            }
            var sites = Jwt.Get(config, "sites") as JsonArray ?? [];
            lock (_tunnels)
            {
                foreach (var old in _tunnels.Values)
                    old.Close();
                _tunnels.Clear();
                lock (_statuses)
                    _statuses.Clear();
                _deployed = text;
                _ip4 = sites.Select(s => Jwt.Str(s, "allocatedIpv4")).FirstOrDefault(s => s != null);
                _ip6 = sites.Select(s => Jwt.Str(s, "allocatedIpv6")).FirstOrDefault(s => s != null);
                foreach (var site in sites)
                {
                    var gateway = (Jwt.Get(site, "gateways") as JsonArray ?? []).MaxBy(g => (int?)Jwt.Get(g, "weight") ?? 0);
                    var name = Jwt.Str(site, "name");
                    if (name == null || !Uri.TryCreate("tls://" + Jwt.Str(gateway, "address"), UriKind.Absolute, out var at))
                        continue;
                    var tunnel = _tunnels[name] = new Tunnel(this, name, Jwt.Str(gateway, "id"), at, certificate, ca);
                    lock (_statuses)
                        _statuses[name] = Status(tunnel, "disconnected", 0);
                    _ = Task.Run(tunnel.RunAsync);
                }
            }
            _ = SendStatusAsync(null, null);
            return null;
        }

        private static JsonObject Status(Tunnel tunnel, string status, int error) => new()
        {
            ["status"] = status, ["gw-id"] = tunnel.GatewayId, ["host"] = tunnel.Host, ["ip"] = tunnel.Host, ["vpn-error-code"] = error
        };

        /// <summary>Sets a tunnel's status (unless null) and sends the whole table.</summary>
        private Task SendStatusAsync(Tunnel tunnel, string status, int error = 0)
        {
            JsonNode table;
            lock (_statuses)
            {
                if (tunnel != null)
                    _statuses[tunnel.Site] = Status(tunnel, status, error);
                table = _statuses.DeepClone();
            }
            return NotifyAsync("status", table, _ip4, _ip6);
        }

        private Task NotifyAsync(string method, params JsonNode[] parameters) =>
            WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = new JsonArray(parameters) });

        private async Task WriteAsync(JsonObject message)
        {
            await _writeLock.WaitAsync();
            try
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(message.ToJsonString() + "\n"));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>One site's TLS tunnel to its gateway; reconnects every 2 s until closed.</summary>
        private sealed class Tunnel(Client client, string site, string gatewayId, Uri address,
            X509Certificate2 certificate, X509Certificate2 ca)
        {
            private readonly CancellationTokenSource _closed = new();
            private ControlPackets.Link _link;
            private SslStream _ssl;

            public string Site => site;
            public string GatewayId => gatewayId;
            public string Host => address.DnsSafeHost;

            public void Close()
            {
                _closed.Cancel();
                _ssl?.Dispose();
            }

            public async Task RunAsync()
            {
                while (!_closed.IsCancellationRequested)
                {
                    var error = await ConnectAndRelayAsync();
                    if (_closed.IsCancellationRequested)
                        return;
                    await client.SendStatusAsync(this, "disconnected", error);
                    await client.NotifyAsync("send-to-error", "staticid", site);
                    await Task.Delay(2000, _closed.Token).ContinueWith(_ => { });
                }
            }

            /// <summary>Runs one connection; returns the VpnErrorCode it ended with.</summary>
            private async Task<int> ConnectAndRelayAsync()
            {
                var serverRejected = false;
                try
                {
                    using var tcp = new TcpClient();
                    await tcp.ConnectAsync(Host, address.Port > 0 ? address.Port : 443, _closed.Token);
                    _ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
                    {
                        using var chain = new X509Chain();
                        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                        chain.ChainPolicy.CustomTrustStore.Add(ca);
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        serverRejected = cert == null || !chain.Build(X509CertificateLoader.LoadCertificate(cert.GetRawCertData()));
                        return !serverRejected;
                    });
                    await _ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = Host, ClientCertificates = [certificate], CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                    }, _closed.Token);
                    await client.SendStatusAsync(this, "connecting");
                    _link = new ControlPackets.Link(_ssl);
                    await _link.RunAsync(
                        json => client.NotifyAsync("send-to", "staticid", site, JsonNode.Parse(json)),
                        () => client.SendStatusAsync(this, "connected"), _closed.Token);
                    return 0;
                }
                catch (AuthenticationException)
                {
                    return serverRejected ? 2 : 1;
                }
                catch (Exception e) when (e is IOException or SocketException or OperationCanceledException
                                              or ObjectDisposedException or System.Text.Json.JsonException)
                {
                    return 7;
                }
                finally
                {
                    _link = null;
                }
            }

            public async Task<bool> SendAsync(string json)
            {
                try
                {
                    var link = _link;
                    if (link != null)
                        await link.SendJsonAsync(json);
                    return link != null;
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException or NotSupportedException or InvalidOperationException)
                {
                    return false;
                }
            }
        }
    }
}
