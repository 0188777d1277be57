/*
 * Signs in with the client wired to the service driver instead of the proxy driver. It then reads
 * the hosts' request log to check that the driver got a hello, a deploy carrying both sites and
 * the hosts' CA, and a relayed login for each site. Logging out must end in an undeploy request.
 */
using Shared.Client.Logic.Factory;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Sites through the VPN driver service (hello, deploy, status, send-to relay, undeploy).</summary>
public class ServiceDriverTests
{
    [Fact]
    public async Task SitesConnectThroughTheDriverServiceAndUndeployOnLogout()
    {
        using var harness = new ClientHarness(driver: LogicFactory.ServiceDriver);
        var hosts = harness.Hosts;

        var model = await harness.SignInAtGatewayAsync();
        // Both sites must appear in the model, each with its own gateway.
        Assert.Equal(["Site A gw-a", "Site B gw-b"], model["sites"]!.AsArray().Select(s => $"{s!["name"]} {s["gateway"]}").Order());
        Assert.NotEmpty(hosts.Find("driver.hello"));
        var deployed = hosts.Find("driver.deploy").Last().Data[0]!;
        Assert.Equal(["Site A", "Site B"], deployed["sites"]!.AsArray().Select(s => (string)s!["name"]).Order());
        Assert.Equal(hosts.CaPem.Trim(), ((string)deployed["ca-cert"])!.Trim());
        // Each site's login travels as a send-to relay addressed by site-id; Distinct makes
        // repeated relays for one site count once.
        Assert.Equal(["Site A", "Site B"], hosts.Find("driver.send-to").Select(r => r.Data[0]!)
            .Where(p => (string)p["message"]!["method"] == "login").Select(p => (string)p["site-id"]).Distinct().Order());
        // Every gateway connection must present alice's client certificate subject.
        Assert.All(hosts.Find("gateway.connected"), r => Assert.Equal("CN=alice, OU=Stand-in", (string)r.Data["certificate"]));

        // Logout must end in an undeploy of the sites at the driver.
        await harness.Ui.CallAsync("logout");
        await hosts.WaitForAsync("driver.undeploy");
    }
}
