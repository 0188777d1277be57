using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.Resources;
using Shared.Utility.Url;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Profiles from profile URLs; the profile URL validation rule.</summary>
public class ProfileTests
{
    [Fact]
    public async Task ProfilesAreAddedCheckedSwitchedAndRemoved()
    {
        using var harness = new ClientHarness();
        var ui = harness.Ui;
        var url = harness.Hosts.ProfileUrl;
        await ui.CallAsync("ready");

        Assert.True((bool)(await ui.CallAsync("validateUrl", new { url }))["result"]!["valid"]);
        var invalid = (await ui.CallAsync("validateUrl", new { url = url.Replace("https", "http") }))["result"]!;
        Assert.False((bool)invalid["valid"]);
        Assert.Equal(DisplayMessages.InvalidProfileUrl, (string)invalid["errorMessage"]);

        Assert.False((bool)(await ui.CallAsync("setProvidedUrl", new { url = "evsatix://profile?controller=x" }))["result"]);
        await ui.WaitForModelAsync(m => (string)m["profileErrorMessage"] == DisplayMessages.InvalidProfileUrl);

        var wrongCa = Regex.Replace(url, "fingerprint=[0-9a-fA-F]+", "fingerprint=" + new string('0', 64)).Replace("provider=local", "provider=saml");
        Assert.True((bool)(await ui.CallAsync("setMimeUrl", new { url = wrongCa, autoLogin = false }))["result"]);
        var model = await ui.WaitForModelAsync(m => (string)m["errorMessage"] == DisplayMessages.InvalidCertificateError);
        var bad = (string)model["selectedProfile"];
        Assert.Equal([bad], Ids(model));
        Assert.Null(model["profileErrorMessage"]);

        Assert.True((bool)(await ui.CallAsync("setProvidedUrl", new { url }))["result"]);
        model = await ui.WaitForModelAsync(m => (string)m["selectedProfile"] != bad && UiClient.HasPending(m, "credentialsLogin"));
        var good = (string)model["selectedProfile"];
        Assert.Equal(2, Ids(model).Count);

        ui.Forget();
        Assert.True((bool)(await ui.CallAsync("setProfile", new { profile = bad }))["result"]);
        await ui.WaitForModelAsync(m => (string)m["selectedProfile"] == bad);
        ui.Forget();
        Assert.True((bool)(await ui.CallAsync("setProfile", new { profile = good }))["result"]);
        await ui.WaitForModelAsync(m => (string)m["selectedProfile"] == good && m["errorMessage"] == null && UiClient.HasPending(m, "credentialsLogin"));
        Assert.False((bool)(await ui.CallAsync("setProfile", new { profile = "unknown" }))["result"]);

        Assert.True((bool)(await ui.CallAsync("removeProfile", new { profile = bad }))["result"]);
        await ui.WaitForModelAsync(m => Ids(m).SequenceEqual([good]) && (string)m["selectedProfile"] == good);
        Assert.True((bool)(await ui.CallAsync("abortProfileSelection"))["result"]);
    }

    [Theory]
    [InlineData("evsatix://profile?controller=https%3A%2F%2F127.0.0.1%3A8443&fingerprint=ab&provider=local&name=My%20VPN", true)]
    [InlineData("https://host.test/a-b/c_d.e~/", true)]
    [InlineData("profile?controller=x", false)]
    [InlineData("evsatix://user:secret@profile?provider=local", false)]
    [InlineData("evsatix://profile?provider=local#fragment", false)]
    [InlineData("evsatix://profile/a%2Fb", false)]
    [InlineData("evsatix://profile/a%20b", false)]
    [InlineData("evsatix://profile/a/%2E%2E%2F", false)]
    [InlineData("evsatix://profile?name=%3Cscript%3E", false)]
    [InlineData("evsatix://profile?name=\u0001", false)]
    [InlineData("evsatix://profile?name=", false, 2048)]
    public void ProfileUrlSafety(string url, bool safe, int padding = 0) =>
        Assert.Equal(safe, EvsatixUrlValidator.IsSafeUrl(url + new string('a', padding)));

    private static List<string> Ids(JsonNode model) => model["profiles"]!.AsArray().Select(p => (string)p!["id"]).ToList();
}
