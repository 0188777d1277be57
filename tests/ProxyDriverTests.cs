using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Hosts;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Sites through the proxy VPN driver (tunnels, gateway login, routes, DNS rules, PAC); site-config conversion.</summary>
public class ProxyDriverTests
{
    private const string Pac = "function FindProxyForURL(url, host) { return \"PROXY 10.1.1.1:8080\"; }";

    [Fact]
    public async Task SitesConnectThroughTheProxyWithRoutesDnsAndPac()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var pac = new HttpListener();
        pac.Prefixes.Add($"http://127.0.0.1:{port}/");
        pac.Start();
        _ = Task.Run(async () =>
        {
            while (pac.IsListening && await pac.GetContextAsync() is { } context)
            {
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Pac));
                context.Response.Close();
            }
        });
        var config = HostsConfig.Load(Path.Combine(AppContext.BaseDirectory, "hosts.json"));
        config.ProxyAutoConfigUrl = $"http://127.0.0.1:{port}/proxy.pac";
        config.DnsServers = ["10.9.9.9", "fd00::9"];
        config.DnsSearchDomains = ["corp.test", "dns.server.10.0.0.2.lab.test", "dns.server.10.0.0.3.default",
            "dns.server.10.0.0.4.nxdomain", "dns.server.fd00::53.v6.test", "dns.server.fd00::1"];
        using var harness = new ClientHarness(config: config);

        var model = await harness.SignInAtGatewayAsync();
        Assert.Equal(["Site A gw-a", "Site B gw-b"], model["sites"]!.AsArray().Select(s => $"{s!["name"]} {s["gateway"]}").Order());
        Assert.All(harness.Hosts.Find("gateway.connected"), r => Assert.Equal("CN=alice, OU=Stand-in", (string)r.Data["certificate"]));
        Assert.Equal(2, harness.Hosts.Find("gateway.connected").Count);

        var proxy = await harness.Ui.WaitAsync(() => SdpProxyWrapper.All().LastOrDefault(p => p.CurrentPacScript == Pac), "PAC script");
        lock (proxy)
        {
            string Site(long gateway) => proxy.Gateways[gateway].Name;
            Assert.All(proxy.Gateways.Values, g => Assert.StartsWith("100.64.0.", g.Ip4));
            Assert.Equal(["Site A 10.10.0.0/16", "Site B 10.20.0.0/16"], proxy.Routes.Select(r => $"{Site(r.GatewayId)} {r.Ip}/{r.Mask}").Order());
            Assert.Equal(["Site B 10.20.9.0/24"], proxy.ExcludedRoutes.Select(r => $"{Site(r.GatewayId)} {r.Ip}/{r.Mask}"));
            Assert.Equal(["10.9.9.9", "10.0.0.3"], proxy.DnsServers);
            Assert.Equal(["corp.test", "lab.test", "v6.test"], proxy.DnsSearchDomains);
            Assert.Equal("10.9.9.9,10.0.0.3", proxy.RewriterDnsServers);
            Assert.Equal(string.Join(",", config.DnsSearchDomains.GetRange(1, 4)), proxy.RewriterSearchDomains);
        }
    }

    /// <summary>A deployment with no sites ends and one that failed is deployed again; a changed deployment closes the
    /// old tunnel; a renewed certificate with the same deployment is used at the next connect.</summary>
    [Fact]
    public async Task DeploymentsAreRetriedReplacedAndRenewed()
    {
        var driver = new ProxyVpnDriver(new NullProxyAutoConfig());
        driver.Connect();
        var unparsable = new SiteConfig([], "p12", "ca", null, ["dns.server.10.0.0.2"], null, false);
        for (var i = 0; i < 2; i++)
        {
            var sync = Task.Run(() => driver.SynchronizeSiteConfig(unparsable));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => sync.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        Assert.True(driver.OutOfSync);

        using var hosts = StandInHosts.Start(Directory.CreateTempSubdirectory().FullName);
        string P12(string user) => Convert.ToBase64String(hosts.Pki.IssueUserPkcs12(user, null));
        string Deployment(string dns) => Serializer.ToJson(new VpnDeployment
        {
            DnsServers = [dns],
            Sites = [new VpnSite { Name = "Site A", Ip4 = "100.64.0.9", Gateways = [new VpnGateway { Id = "gw-a", Hostname = "127.0.0.1", Port = hosts.GatewayPort, Protocol = "tls", Weight = 1 }] }]
        });
        var device = new ProxyVpnDevice();
        device.Deploy(Deployment("10.0.0.1"), P12("alice"), hosts.CaPem);
        await hosts.WaitForAsync("gateway.connected");
        device.Deploy(Deployment("10.0.0.2"), P12("alice"), hosts.CaPem);
        await hosts.WaitForAsync("gateway.disconnected", timeout: TimeSpan.FromSeconds(5));
        device.Deploy(Deployment("10.0.0.2"), P12("bob"), hosts.CaPem);
        device.Restart();
        await hosts.WaitForAsync("gateway.connected", r => (string)r.Data["certificate"] == "CN=bob", TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData("127.0.0.1:8443", "tls", "127.0.0.1", 8443)]
    [InlineData("[fd00::1]:9443", "dtls", "fd00::1", 9443)]
    [InlineData("fd00::1", "quic", "fd00::1", 443)]
    [InlineData("gw.example.test", "tls", "gw.example.test", 443)]
    public void EntitlementTokenBecomesTheDeployedSite(string host, string protocol, string hostname, int port)
    {
        var token = TokenParser.ParseEntitlementToken(ControlChannelTests.Jwt(new JsonObject
        {
            ["jti"] = "e1", ["allocatedIpv4"] = "100.64.0.5", ["site"] = new JsonObject
            {
                ["name"] = "Site A", ["entitlementBasedRouting"] = true, ["connectionBrokers"] = new JsonArray(),
                ["gateways"] = new JsonArray(new JsonObject { ["name"] = "gw1", ["host"] = host, ["vpnProtocol"] = protocol, ["weight"] = 7 })
            }
        }));
        var deployment = SiteConfigToDeploy.ConvertToVpnDeployment(
            new SiteConfig([SiteParser.CreateSite(token, null)], "p12", "ca", null, ["corp.test"], null, false));

        var gateway = Assert.Single(Assert.Single(deployment.Sites).Gateways);
        Assert.Equal(("gw1", hostname, port, protocol, 7), (gateway.Id, gateway.Hostname, gateway.Port, gateway.Protocol, gateway.Weight));
    }
}
