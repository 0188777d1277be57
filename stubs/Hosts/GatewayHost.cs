// Stand-in for the gateway (the server in front of a site): TLS on 127.0.0.1 with a certificate
// from the stand-in CA and a client certificate required from the same CA; control packets as the
// tunnel carries them (ControlPackets); JSON-RPC login / update-tokens / unreachable-sites checked
// against the controller's token key; requests to the client from hosts.json or on demand.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Hosts;

internal sealed class GatewayHost : IDisposable
{
    // The gateway's error codes, numbered as the client's ControlChannelErrorCodes.
    private const int NoSession = 0, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4, ClaimsTokenExpired = 5, EntitlementTokenExpired = 6;

    private readonly StandInHosts _hosts;
    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Connection> _connections = [];

    public int Port { get; }

    public GatewayHost(StandInHosts hosts, int port)
    {
        _hosts = hosts;
        _certificate = hosts.Pki.IssueServer("gateway");
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var tcp = await _listener.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(() => ServeAsync(tcp));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        await using var ssl = new SslStream(tcp.GetStream(), false,
            (_, cert, _, _) => cert != null && _hosts.Pki.Verifies(X509CertificateLoader.LoadCertificate(cert.GetRawCertData())));
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate, ClientCertificateRequired = true,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, _stop.Token);
        }
        catch (Exception e) when (e is AuthenticationException or IOException or OperationCanceledException)
        {
            _hosts.Record("gateway.rejected", null, new JsonObject { ["reason"] = e.Message });
            return;
        }
        var connection = new Connection(_hosts, new ControlPackets.Link(ssl));
        lock (_connections)
            _connections.Add(connection);
        _hosts.Record("gateway.connected", null, new JsonObject { ["certificate"] = ssl.RemoteCertificate?.Subject });
        try
        {
            // The gateway's first packets: authorized (READY) and its rules in place.
            await connection.Link.WriteAsync([ControlPackets.Simple(ControlPackets.Ready), ControlPackets.Simple(ControlPackets.Rules)]);
            await connection.Link.RunAsync(connection.HandleAsync, () => Task.CompletedTask, _stop.Token);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        lock (_connections)
            _connections.Remove(connection);
        connection.Closed();
        _hosts.Record("gateway.disconnected", connection.User, new JsonObject { ["site"] = connection.Site });
    }

    public async Task<JsonNode> SendToClientAsync(string method, JsonNode parameters, string username, TimeSpan timeout, string site)
    {
        Connection target;
        lock (_connections)
            target = _connections.LastOrDefault(c => c.User != null && (username == null || c.User == username) && (site == null || c.Site == site));
        return target == null
            ? throw new InvalidOperationException("No client is signed in at the gateway" + (username == null ? "." : " as " + username + "."))
            : await target.SendRequestAsync(method, parameters, timeout);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    /// <summary>One client tunnel: its session (after login) and its pending requests to the client.</summary>
    private sealed class Connection(StandInHosts hosts, ControlPackets.Link link)
    {
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode>> _pending = new();
        private long _nextId;

        public ControlPackets.Link Link => link;
        public string User { get; private set; }
        public string Site { get; private set; }

        public void Closed()
        {
            foreach (var pending in _pending.Values)
                pending.TrySetException(new IOException("The client's tunnel closed."));
        }

        public async Task HandleAsync(string json)
        {
            JsonNode message;
            try
            {
                message = JsonNode.Parse(json);
            }
            catch (System.Text.Json.JsonException)
            {
                // Text that is not valid JSON is dropped here with no reply; a JSON-RPC 2.0 server
                // would instead answer with a parse error, code -32700, and a null id.
                return;
            }
            var method = Jwt.Str(message, "method");
            var id = message?["id"]?.DeepClone();
            if (method == null)
            {
                // An answer to one of the gateway's requests.
                if (id is JsonValue v && v.TryGetValue<long>(out var n) && _pending.TryRemove(n, out var waiter))
                    waiter.TrySetResult(message);
                return;
            }
            var error = Dispatch(method, message["params"] is JsonArray { Count: 1 } a ? a[0] : message["params"]);
            if (id != null)
                await link.SendJsonAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, [error == null ? "result" : "error"] = error ?? (JsonNode)true }.ToJsonString());
        }

        /// <summary>Handles one client request (params by name); null = accepted, else the JSON-RPC error.</summary>
        private JsonObject Dispatch(string method, JsonNode p)
        {
            if (method is not ("login" or "update-tokens" or "unreachable-sites"))
                return Error(-32601, "Method not found");
            if (method == "unreachable-sites" || (method == "update-tokens" && User == null))
            {
                hosts.Record("gateway." + method, User, p?.DeepClone());
                return User == null ? Error(NoSession, "NoSession") : null;
            }
            // login checks both tokens; update-tokens those it carries (null = unchanged).
            string claimsToken = Jwt.Str(p, "claimsToken"), entitlementToken = Jwt.Str(p, "entitlementToken");
            var claims = hosts.ControllerKey.Verify(claimsToken);
            var entitlement = hosts.ControllerKey.Verify(entitlementToken);
            var user = claims == null ? User : Jwt.Str(claims, "username");
            JsonObject error = null;
            if (claimsToken != null || method == "login")
                error = claims == null || hosts.Config.User(user) == null ? Error(ClaimsTokenInvalid, "ClaimsTokenInvalid")
                    : Jwt.Expired(claims) ? Error(ClaimsTokenExpired, "ClaimsTokenExpired") : null;
            if (error == null && (entitlementToken != null || method == "login"))
                error = entitlement?["site"] == null || Jwt.Str(entitlement, "username") != user ? Error(EntitlementTokenInvalid, "EntitlementTokenInvalid")
                    : Jwt.Expired(entitlement) ? Error(EntitlementTokenExpired, "EntitlementTokenExpired") : null;
            hosts.Record("gateway." + method, user, new JsonObject
            {
                ["claimsTokenId"] = Jwt.Str(claims, "jti"), ["mfa"] = claims?["mfa"]?.DeepClone(),
                ["site"] = Jwt.Str(entitlement?["site"], "name"), ["entitlementTokenId"] = Jwt.Str(entitlement, "jti"),
                ["deviceClaims"] = Jwt.Payload(Jwt.Str(p, "untrustedClaimsToken")), ["version"] = Jwt.Get(p, "version")?.DeepClone(),
                ["error"] = error?.DeepClone()
            });
            if (error == null && method == "login")
            {
                var first = User == null;
                (User, Site) = (user, Jwt.Str(entitlement["site"], "name"));
                if (first)
                    _ = SendConfiguredRequestsAsync(hosts.Config.User(user));
            }
            return error;
        }

        private async Task SendConfiguredRequestsAsync(UserConfig user)
        {
            try
            {
                foreach (var request in user.GatewayRequests)
                {
                    await Task.Delay(request.DelayMilliseconds);
                    await SendRequestAsync(request.Method, request.Params?.DeepClone(), TimeSpan.FromMinutes(5));
                }
            }
            catch (Exception e) when (e is IOException or TimeoutException or ObjectDisposedException)
            {
            }
        }

        public async Task<JsonNode> SendRequestAsync(string method, JsonNode parameters, TimeSpan timeout)
        {
            var id = Interlocked.Increment(ref _nextId);
            var answer = _pending[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            hosts.Record("gateway.request", User, new JsonObject { ["method"] = method, ["params"] = parameters?.DeepClone() });
            try
            {
                await link.SendJsonAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }.ToJsonString());
                var response = await answer.Task.WaitAsync(timeout);
                hosts.Record("gateway.response", User, new JsonObject { ["method"] = method, ["response"] = response.DeepClone() });
                return response;
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        private static JsonObject Error(int code, string message) => new() { ["code"] = code, ["message"] = message };
    }
}
