/*
 * Exercises the session commands on the UI socket: suspend and resume, logout with the controller
 * told which token to end, clearing a login error, and cancelling password, on-boarding and
 * automatic sign-ins. Most tests call Ui.Forget before an action, so the WaitForModelAsync that
 * follows only matches models sent after that action. The cancel tests use SlowController, so each
 * cancel lands while a controller request is still under way. BackAtTheCredentialsAsync then waits
 * out the late answer and checks that it never connected the client.
 */
using System.Text.Json.Nodes;
using Hosts;
using Shared.Client.Tokens;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Sign out, cancel, remove the error, cancel the automatic sign-in, suspend and resume.</summary>
public class SessionControlTests
{
    [Fact]
    public async Task SuspendAndResumeTheSitesThenLogOutAtTheController()
    {
        using var harness = new ClientHarness();
        await harness.SignInAsync();
        // The claims token id sent in the gateway login is kept so the controller logout can be
        // checked to name the same token.
        var claimsTokenId = (string)(await harness.Hosts.WaitForAsync("gateway.login")).Data!["claimsTokenId"];
        harness.Ui.Forget();
        Assert.Null((await harness.Ui.CallAsync("suspendAsync"))["error"]);
        // Suspend must set suspended and leave every site disconnected; resume must bring all
        // sites back connected with suspended false.
        await harness.Ui.WaitForModelAsync(m => (bool)m["suspended"] && m["sites"]!.AsArray().All(s => (string)s!["status"] == "disconnected"));
        harness.Ui.Forget();
        await harness.Ui.CallAsync("resume");
        Assert.False((bool)(await harness.WaitForConnectedAsync())["suspended"]);
        harness.Ui.Forget();
        await harness.Ui.CallAsync("logout");
        // After logout the model is Idle with credentialsLogin pending, and no site is left.
        var model = await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "credentialsLogin") && (string)m["connectionStatus"] == "Idle");
        Assert.Empty(model["sites"]!.AsArray());
        Assert.Equal(claimsTokenId, (string)(await harness.Hosts.WaitForAsync("controller.logout")).Data!["tokenId"]);
    }

    [Fact]
    public async Task RemoveLoginErrorAndCancelLoginReturnToTheCredentials()
    {
        using var harness = new ClientHarness();
        await harness.OpenProfileAsync();
        await harness.Ui.CallAsync("loginCredentials", new { username = "bob", password = "wrong" });
        // An errorMessage on the pending credentialsLogin action marks the refusal;
        // removeLoginError must clear it while the action stays pending.
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "credentialsLogin")?["errorMessage"] != null);
        harness.Ui.Forget();
        await harness.Ui.CallAsync("removeLoginError");
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "credentialsLogin") is { } a && a["errorMessage"] == null);
        await harness.Ui.CallAsync("loginCredentials", new { username = "bob", password = "bob-password" });
        // bob's correct password leads to an on-boarding code step, and cancelLogin must drop that
        // step and go back to the credentials.
        await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "onBoardingOtp"));
        harness.Ui.Forget();
        await harness.Ui.CallAsync("cancelLogin");
        await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "credentialsLogin") && !UiClient.HasPending(m, "onBoardingOtp"));
    }

    [Fact]
    public async Task CancelLoginAbandonsThePasswordSignInUnderWay()
    {
        using var harness = SlowController();
        await harness.OpenProfileAsync();
        // cancelLogin with no sign-in under way still answers true.
        Assert.True((bool)(await harness.Ui.CallAsync("cancelLogin"))["result"]);
        Assert.True((bool)(await harness.Ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password" }))["result"]);
        // Waiting for the authentication request makes sure the cancel below hits a sign-in
        // already at the controller.
        await harness.Hosts.WaitForAsync("controller.authentication");
        harness.Ui.Forget();
        await harness.Ui.CallAsync("cancelLogin");
        await BackAtTheCredentialsAsync(harness);
        harness.Ui.Forget();
        await harness.Ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password" });
        // This time the cancel follows at once, possibly before the request reaches the
        // controller. Both timings must end at the credentials, and the third attempt shows the
        // next sign-in still connects.
        await harness.Ui.CallAsync("cancelLogin");
        await BackAtTheCredentialsAsync(harness);
        await harness.Ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password" });
        await harness.WaitForConnectedAsync();
    }

    /// <summary>The on-boarding code cancelled right after it was sent: back at the credentials, never connected.</summary>
    [Fact]
    public async Task CancelLoginAbandonsTheOnBoardingCodeJustSent()
    {
        using var harness = SlowController();
        await harness.OpenProfileAsync();
        await harness.Ui.CallAsync("loginCredentials", new { username = "bob", password = "bob-password" });
        var action = UiClient.Pending(await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "onBoardingOtp")), "onBoardingOtp");
        // The on-boarding action carries the secret, from which the current TOTP pin is computed
        // as an authenticator app would.
        await harness.Ui.CallAsync("loginMfaCode", new { pin = StandInHosts.Totp((string)action["secret"]) });
        harness.Ui.Forget();
        await harness.Ui.CallAsync("cancelLogin");
        // The code still reaches the controller after the cancel, and the client must ignore its
        // answer.
        await harness.Hosts.WaitForAsync("controller.on-boarding");
        await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "credentialsLogin"));
        // The 2.5 s pause gives the delayed answer time to arrive and be acted on before checking
        // that no model since Forget said Connected.
        await Task.Delay(2500);
        Assert.DoesNotContain(harness.Ui.Notifications("setModel"), n => n.ToJsonString().Contains("\"connectionStatus\":\"Connected\""));
        Assert.True(UiClient.HasPending(harness.Ui.LastModel, "credentialsLogin"), harness.Ui.LastModel.ToJsonString());
    }

    [Fact]
    public async Task CancelAutoLoginStopsTheAutomaticSignInUnderWay()
    {
        using var harness = SlowController();
        // The blob holds alice's credentials for the hosts' profile, so ready with autoLogin
        // starts a sign-in with no user input.
        var blob = harness.StoredSettingsBlob((settings, storage) => storage.StoreCredentials(new Credentials("alice", "alice-password"), settings.Profile));
        await harness.Ui.CallAsync("ready", new { autoLogin = true, storedSettingsBlob = blob });
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "credentialsLogin") is { } a && (bool)a["autoLoginOngoing"]);
        await harness.Hosts.WaitForAsync("controller.authentication");
        harness.Ui.Forget();
        Assert.True((bool)(await harness.Ui.CallAsync("cancelAutoLogin"))["result"]);
        // After cancelAutoLogin, the credentials form must keep the stored user name.
        Assert.Equal("alice", (string)UiClient.Pending(await BackAtTheCredentialsAsync(harness), "credentialsLogin")!["username"]);
    }

    [Fact]
    public async Task CancelledAutomaticSignInIsNotStartedForTheNextProfile()
    {
        using var harness = new ClientHarness();
        // With autoSaml on, opening an oidc profile starts the external sign-in by itself, which
        // shows as a webLink notification.
        await harness.Ui.CallAsync("setAutoSaml", new { autoSaml = true });
        await harness.OpenProfileAsync("oidc", "externalLogin");
        await harness.Ui.WaitAsync(() => harness.Ui.Notifications("webLink").FirstOrDefault(), "automatic sign-in link");
        Assert.True((bool)(await harness.Ui.CallAsync("cancelAutoLogin"))["result"]);
        harness.Ui.Forget();
        // Switching to a saml profile after the cancel must not restart the automatic sign-in: no
        // samlLink and no autoLoginOngoing true in any model since Forget.
        await harness.Ui.CallAsync("setProvidedUrl", new { url = harness.Hosts.ProfileUrl.Replace("provider=local", "provider=saml") });
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "externalLogin") is { } a && (string)a["provider"] == "saml" && !(bool)a["processing"]);
        Assert.Empty(harness.Ui.Notifications("samlLink"));
        Assert.DoesNotContain(harness.Ui.Notifications("setModel"), n => n.ToJsonString().Contains("\"autoLoginOngoing\":true"));
    }

    /// <summary>A controller that holds each answer for half a second.</summary>
    private static ClientHarness SlowController()
    {
        var config = HostsConfig.Load(Path.Combine(AppContext.BaseDirectory, "hosts.json"));
        config.ControllerDelayMilliseconds = 500;
        return new ClientHarness(config: config);
    }

    /// <summary>After the controller's late answer: back at the credentials, no error, no sites, never connected.</summary>
    private static async Task<JsonNode> BackAtTheCredentialsAsync(ClientHarness harness)
    {
        // Waiting for the certificate request shows the cancelled sign-in went on at the
        // controller; the checks below then show its answer was dropped.
        await harness.Hosts.WaitForAsync("controller.certificate");
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "credentialsLogin") is { } a && !(bool)a["processing"]);
        // The pause outlasts the 500 ms delayed answer, so a Connected model would have arrived by
        // now.
        await Task.Delay(2500);
        Assert.DoesNotContain(harness.Ui.Notifications("setModel"), n => n.ToJsonString().Contains("\"connectionStatus\":\"Connected\""));
        var model = harness.Ui.LastModel;
        Assert.Null(UiClient.Pending(model, "credentialsLogin")!["errorMessage"]);
        Assert.Empty(model["sites"]!.AsArray());
        return model;
    }
}
