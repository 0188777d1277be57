using System.Text.Json.Nodes;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Entitlements and the gateway's app shortcuts reach the UI; appTriggered, appCancelled.</summary>
public class EntitlementTests
{
    [Fact]
    public async Task EntitlementsAndAppShortcutsReachTheUi()
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync("erin");
        var model = await harness.Ui.WaitForModelAsync(m => m["appShortcuts"]?["wiki"] != null);
        Assert.Equal("Wiki", (string)model["appShortcuts"]!["wiki"]!["name"]);

        var answer = (await harness.Ui.CallAsync("getEntitlements"))["result"]!;
        Assert.Equal(["Site A 10.10.0.0/16", "Site B 10.20.0.0/16"], answer["entitlements"]!.AsArray().Select(e => $"{e!["site"]} {e["host"]}").Order());
        Assert.Equal("http://wiki.standin.test/", (string)answer["appShortcuts"]!["wiki"]!["url"]);
        Assert.True((bool)(await harness.Ui.CallAsync("appTriggered", new { id = "wiki" }))["result"]);
        var link = await harness.Ui.WaitAsync(() => harness.Ui.Notifications("webLink").LastOrDefault(), "webLink");
        Assert.Contains("http://wiki.standin.test/", link.ToJsonString());

        await harness.Hosts.SendToClientAsync("reason", new JsonObject { ["message"] = "Why?", ["claimSuffix"] = "why", ["actionIdentifier"] = "why-1" }, "erin");
        await harness.Ui.WaitForModelAsync(m => GatewayRequestTests.Has(m, "why-1"));
        var seen = harness.Ui.Notifications("setModel").Count;
        Assert.True((bool)(await harness.Ui.CallAsync("appCancelled", new { id = "why-1" }))["result"]);
        await harness.Ui.WaitForModelAsync(m => !GatewayRequestTests.Has(m, "why-1") && GatewayRequestTests.Has(m, "notice-1"), after: seen);
    }
}
