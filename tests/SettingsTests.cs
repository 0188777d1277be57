/*
 * Checks three things: settings commands on the UI socket reach the model and are written to disk;
 * a web client restores its settings from a stored blob and puts its reported system into the
 * device claims; and managed app config becomes device claims without the client's own keys.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Client settings (desktop and web); the managed app config device claims rule.</summary>
public class SettingsTests
{
    private static readonly string[] Switches = ["autoStart", "autoSaml", "keepCredentials", "pinCaching", "noIntroMessage"];

    [Fact]
    public async Task SettingsReachTheModelAndSurviveARestart()
    {
        using var harness = new ClientHarness(startHosts: false);
        var ui = harness.Ui;
        await ui.CallAsync("ready");
        foreach (var name in Switches.SkipLast(1))
        {
            // The setter name comes from the switch: autoStart gives setAutoStart with param
            // autoStart, but keepCredentials takes the param "enabled". noIntroMessage is skipped
            // here because its setter takes no params.
            var answer = await ui.CallAsync("set" + char.ToUpper(name[0]) + name[1..], new Dictionary<string, bool> { [name == "keepCredentials" ? "enabled" : name] = true });
            Assert.True((bool)answer["result"], name);
        }
        Assert.Null((await ui.CallAsync("setNoIntroMessage"))["error"]);
        Assert.True((bool)(await ui.CallAsync("verifyUserApproval"))["result"]);
        // setLocale changes a process-wide default, so the old UI culture is put back in finally
        // and later tests do not inherit it.
        var culture = CultureInfo.DefaultThreadCurrentUICulture;
        try
        {
            Assert.True((bool)(await ui.CallAsync("setLocale", new { locale = "sv_SE" }))["result"]);
            // The locale is sent in the sv_SE form but must end up as the culture named sv-SE.
            Assert.Equal("sv-SE", CultureInfo.DefaultThreadCurrentUICulture?.Name);
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        // All five switches and the user approval must show in one model.
        var model = await ui.WaitForModelAsync(m => Switches.All(s => (bool)m["settings"]![s]) && (bool)m["hasUserApproval"]);
        Assert.Equal("Desktop", (string)model["settings"]!["clientType"]);

        // A second LogicFactory on the same data directory reads the settings back as a restarted
        // client would, proving they were written to disk.
        var restarted = new LogicFactory(harness.DataDirectory, ClientType.Desktop, LogicFactory.ProxyDriver);
        var settings = restarted.AppSettings;
        Assert.True(settings.AutoStart && settings.AutoSaml && settings.KeepCredentials && settings.PinCaching && settings.NoIntroMessage);
        Assert.True(restarted.SettingsManager.HasUserApproval);
    }

    [Fact]
    public async Task WebClientRestoresTheBlobAndReportsItsSystem()
    {
        using var harness = new ClientHarness(isWeb: true);
        var ui = harness.Ui;
        string profile = null;
        // The edit turns autoSaml on and records the profile id selected in the blob, which the
        // restored model must then show.
        var blob = harness.StoredSettingsBlob((settings, _) => (settings.AutoSaml, profile) = (true, settings.Profile));

        await ui.CallAsync("ready", new { autoLogin = false, storedSettingsBlob = blob });
        await ui.WaitForModelAsync(m => (string)m["selectedProfile"] == profile && (bool)m["settings"]!["autoSaml"] &&
            UiClient.HasPending(m, "credentialsLogin"));
        Assert.Null((await ui.CallAsync("portalBannerShown"))["error"]);
        await ui.WaitForModelAsync(m => (bool)m["portalBannerShown"]);
        // The web client answers setAutoStart with an error whose code is -10, not a result.
        Assert.Equal(-10, (int)(await ui.CallAsync("setAutoStart", new { autoStart = true }))["error"]!["code"]);

        Assert.True((bool)(await ui.CallAsync("setKeepCredentials", new { enabled = true }))["result"]);
        // Each storedSettings notification carries the blob as a JSON string, and its settings
        // field is itself a JSON string, hence the two parses.
        await ui.WaitAsync(() => ui.Notifications("storedSettings").Select(n => JsonNode.Parse((string)n["params"]!["storedSettingsBlob"])!)
            .LastOrDefault(b => (bool?)JsonNode.Parse((string)b["settings"])!["keepCredentials"] == true), "storedSettings");

        var browser = new { name = "Firefox", version = "140", deviceType = "desktop" };
        var info = new { locale = "sv-SE", os = "Ubuntu 24.04", deviceId = "web-device-1", browser, host = "portal.test" };
        Assert.True((bool)(await ui.CallAsync("systemInformation", info))["result"]);
        await ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password" });
        var claims = (await harness.Hosts.WaitForAsync("controller.authorization")).Data!.ToJsonString();
        // The locale reaches the claims in lower case although it was sent as sv-SE.
        Assert.Contains("\"sv-se\"", claims);
        Assert.Contains("web-device-1", claims);
        Assert.Contains("Firefox", claims);
    }

    /// <summary>
    /// With no config the claims are empty. ag_url and ag_config are dropped while AG_URL is kept,
    /// so the key match is case-sensitive. JSON that cannot be parsed also gives empty claims.
    /// </summary>
    [Theory]
    [InlineData(null, "{}")]
    [InlineData("{\"ag_url\":\"x\",\"ag_config\":\"y\",\"AG_URL\":\"z\",\"team\":\"blue\"}", "{\"AG_URL\":\"z\",\"team\":\"blue\"}")]
    [InlineData("{not json", "{}")]
    public void ManagedAppConfigClaimsSkipClientKeys(string config, string claims)
    {
        var directory = Directory.CreateTempSubdirectory("sdp-test-").FullName;
        try
        {
            ISettingsManager settings = new FileSettingsManager(Path.Combine(directory, "settings.json"), false, directory) { ManagedAppConfig = config };
            Assert.Equal(JsonNode.Parse(claims)!.ToJsonString(), System.Text.Json.JsonSerializer.Serialize(settings.ManagedAppConfigDeviceClaims()));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
