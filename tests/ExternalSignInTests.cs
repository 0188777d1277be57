using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Sign in through an external identity provider (SAML, OIDC), the link followed as a browser does.</summary>
public class ExternalSignInTests
{
    [Fact]
    public async Task SamlLinkThroughTheIdentityProviderSignsIn()
    {
        using var harness = new ClientHarness();
        await harness.OpenProfileAsync("saml", "externalLogin");
        await harness.Ui.CallAsync("loginSaml");
        await SignInAtIdentityProviderAsync(harness, "samlLink", "alice");
        Assert.Equal("saml", (string)(await harness.Hosts.WaitForAsync("idp.sign-in")).Data!["provider"]);
        Assert.Equal("alice", (await harness.Hosts.WaitForAsync("gateway.login", r => r.Data?["error"] == null)).User);
    }

    [Fact]
    public async Task SwitchUserSignsInAsAnotherUserWithoutTheRefreshToken()
    {
        using var harness = new ClientHarness();
        await harness.OpenProfileAsync("oidc", "externalLogin");
        await harness.Ui.CallAsync("loginSaml");
        await SignInAtIdentityProviderAsync(harness, "webLink", "alice");
        harness.Ui.Forget();
        await harness.Ui.CallAsync("logout");
        await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "externalLogin"));
        await harness.Ui.CallAsync("switchUserExternal");
        var url = await SignInAtIdentityProviderAsync(harness, "webLink", "erin");
        Assert.Contains("prompt=login", url);
        Assert.DoesNotContain(harness.Hosts.Find("idp.token"), r => (string)r.Data!["grant"] == "refresh_token");
        Assert.Equal("erin", (await harness.Hosts.WaitForAsync("gateway.login", r => r.User == "erin")).User);
    }

    private static async Task<string> SignInAtIdentityProviderAsync(ClientHarness harness, string link, string user)
    {
        var url = (string)(await harness.Ui.WaitAsync(() => harness.Ui.Notifications(link).LastOrDefault(), link))["params"]!["url"];
        using var browser = new HttpClient();
        var page = await browser.GetAsync(url + $"&username={user}&password={user}-password");
        Assert.True(page.IsSuccessStatusCode, await page.Content.ReadAsStringAsync());
        await harness.WaitForConnectedAsync();
        return url;
    }
}
