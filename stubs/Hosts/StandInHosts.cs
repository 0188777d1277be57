// The stand-in hosts together (for the console program and for tests in-process): the controller,
// the gateway, the identity providers and the VPN driver service, all on 127.0.0.1, with what
// reached each of them kept as records.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Hosts;

/// <summary>One thing that reached a stand-in (Kind e.g. "controller.authentication", "gateway.login").</summary>
public sealed record HostRecord(DateTime Time, string Kind, string User, JsonNode Data);

public sealed class StandInHosts : IDisposable
{
    private readonly ConcurrentQueue<HostRecord> _records = new();
    private ControllerHost _controller;
    private GatewayHost _gateway;
    private IdentityProviderHost _identityProviders;
    private DriverService _driver;

    public string Dir { get; }
    public HostsConfig Config { get; }
    public Pki Pki { get; }
    /// <summary>Signs claims and entitlement tokens; the gateway verifies them with it.</summary>
    public Jwt ControllerKey { get; } = new();
    /// <summary>Signs the SAML responses and OIDC tokens of the identity providers.</summary>
    public Jwt IdentityProviderKey { get; } = new();

    public int ControllerPort => _controller.Port;
    public int GatewayPort => _gateway.Port;
    public int IdentityProviderPort => _identityProviders.Port;
    public string ControllerUrl => $"https://127.0.0.1:{ControllerPort}";
    public string DriverSocketPath => _driver.SocketPath;
    public string CaPem => Pki.CaPem;
    public string ProfileUrl { get; private set; }

    /// <summary>Raised (on the stand-in's thread) for every new record.</summary>
    public event Action<HostRecord> Recorded;

    private StandInHosts(string dir, HostsConfig config)
    {
        Dir = Directory.CreateDirectory(dir).FullName;
        Config = config;
        Pki = Pki.LoadOrCreate(Dir);
    }

    /// <summary>
    /// Starts every stand-in. The configuration is, in order: the one given, DIR/hosts.json, the
    /// hosts.json shipped beside the program.
    /// </summary>
    public static StandInHosts Start(string dir, HostsConfig config = null)
    {
        config ??= HostsConfig.Load(File.Exists(Path.Combine(dir, "hosts.json"))
            ? Path.Combine(dir, "hosts.json")
            : Path.Combine(AppContext.BaseDirectory, "hosts.json"));
        var hosts = new StandInHosts(dir, config);
        try
        {
            hosts._identityProviders = new IdentityProviderHost(hosts, config.IdentityProviderPort);
            hosts._gateway = new GatewayHost(hosts, config.GatewayPort);
            hosts._controller = new ControllerHost(hosts, config.ControllerPort);
            hosts._driver = new DriverService(hosts, config.DriverSocket ?? Path.Combine(hosts.Dir, "driver.sock"));
        }
        catch
        {
            hosts.Dispose();
            throw;
        }
        hosts.ProfileUrl = "evsatix://profile?controller=" + Uri.EscapeDataString(hosts.ControllerUrl) +
                           "&fingerprint=" + hosts.Pki.CaFingerprint +
                           "&provider=" + Uri.EscapeDataString(config.ProfileProvider) +
                           "&name=" + Uri.EscapeDataString(config.ProfileName);
        File.WriteAllText(Path.Combine(hosts.Dir, "profile-url.txt"), hosts.ProfileUrl + "\n");
        // The users' sign-in certificates (what an organisation's PKI hands out) for the Certificate provider.
        if (config.Providers.Any(p => p.Type == "Certificate"))
        {
            var folder = Directory.CreateDirectory(Path.Combine(hosts.Dir, "user-certificates")).FullName;
            foreach (var user in config.Users.Where(u => !File.Exists(Path.Combine(folder, u.Username + ".p12"))))
                File.WriteAllBytes(Path.Combine(folder, user.Username + ".p12"), hosts.Pki.IssueUserPkcs12(user.Username, user.CertificatePassword));
        }
        return hosts;
    }

    public IReadOnlyList<HostRecord> Records => _records.ToArray();

    public IReadOnlyList<HostRecord> Find(string kind) => _records.Where(r => r.Kind == kind).ToArray();

    /// <summary>Completes with the first record (already there or coming) of that kind that matches.</summary>
    public async Task<HostRecord> WaitForAsync(string kind, Func<HostRecord, bool> match = null, TimeSpan? timeout = null)
    {
        var found = new TaskCompletionSource<HostRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnRecord(HostRecord r)
        {
            if (r.Kind == kind && (match == null || match(r)))
                found.TrySetResult(r);
        }
        Recorded += OnRecord;
        try
        {
            foreach (var r in _records)
                OnRecord(r);
            return await found.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(30));
        }
        finally
        {
            Recorded -= OnRecord;
        }
    }

    /// <summary>
    /// Makes the gateway send a JSON-RPC request (e.g. "display-message") to the client signed in
    /// as username (any signed-in client when null) through its tunnel to site (any when null) and returns the
    /// client's answer message (holding "result" or "error").
    /// </summary>
    public Task<JsonNode> SendToClientAsync(string method, JsonNode parameters, string username = null, TimeSpan? timeout = null, string site = null) =>
        _gateway.SendToClientAsync(method, parameters, username, timeout ?? TimeSpan.FromSeconds(30), site);

    /// <summary>The TOTP code (SHA-1, 30 s, 6 digits) of a base32 seed the controller handed out.</summary>
    public static string Totp(string base32Secret, int stepOffset = 0) => ControllerHost.Totp(base32Secret, stepOffset);

    internal void Record(string kind, string user, JsonNode data)
    {
        var record = new HostRecord(DateTime.UtcNow, kind, user, data);
        _records.Enqueue(record);
        Console.WriteLine($"[{kind}] {user} {data?.ToJsonString()}");
        Recorded?.Invoke(record);
    }

    /// <summary>The sign-in page of a SAML or OIDC provider (the provider's redirectUrl).</summary>
    internal string IdentityProviderUrl(ProviderConfig provider) =>
        $"http://127.0.0.1:{IdentityProviderPort}/{provider.Type.ToLowerInvariant()}/{Uri.EscapeDataString(provider.Name)}";

    internal string IssueClaimsToken(UserConfig user, string provider, IEnumerable<string> mfa)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return ControllerKey.Sign(new JsonObject
        {
            ["jti"] = Guid.NewGuid().ToString(), ["username"] = user.Username,
            ["distinguishedName"] = $"CN={user.Username},OU=Stand-in", ["providerName"] = provider,
            ["iat"] = now, ["exp"] = now + Config.ClaimsTokenMinutes * 60,
            // The claim suffixes this user has proven by OTP or password since signing in.
            ["mfa"] = new JsonArray([.. mfa.Where(s => s != "").Distinct().Select(s => JsonValue.Create(s))])
        });
    }

    internal string IssueEntitlementToken(UserConfig user, SiteEntry site, string address)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var gateways = site.Gateways.Count > 0 ? site.Gateways : [site.Name + " gateway"];
        return ControllerKey.Sign(new JsonObject
        {
            ["jti"] = Guid.NewGuid().ToString(), ["username"] = user.Username, ["iat"] = now,
            ["exp"] = now + Config.EntitlementTokenMinutes * 60, ["allocatedIpv4"] = address, ["allocatedIpv6"] = null,
            ["site"] = new JsonObject
            {
                ["id"] = site.Id, ["name"] = site.Name, ["spaKey"] = null, ["spaKeyName"] = null,
                ["routes"] = new JsonArray([.. site.Routes.Select(r => JsonValue.Create(r))]),
                ["excludedRoutes"] = new JsonArray([.. site.ExcludedRoutes.Select(r => JsonValue.Create(r))]),
                ["gateways"] = new JsonArray([.. gateways.Select(g => new JsonObject
                {
                    ["name"] = g, ["host"] = $"127.0.0.1:{GatewayPort}", ["vpnProtocol"] = site.Protocol, ["weight"] = 100
                })]),
                ["connectionBrokers"] = new JsonArray(), ["entitlementBasedRouting"] = site.EntitlementBasedRouting, ["apiVersion"] = 1
            }
        });
    }

    public void Dispose()
    {
        _driver?.Dispose();
        _controller?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _gateway?.Dispose();
        _identityProviders?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
