/*
 * These tests sign in through a client harness with two-factor on-boarding. StartAsync opens the
 * profile and submits the user's credentials, where the password is the user name plus
 * "-password". It then waits for the pending "onBoardingOtp" action and returns it. Each test
 * answers that action with a one-time code, a push or a security key PIN, waits for the client to
 * connect, and checks that the host recorded a "controller.on-boarding" request for that user.
 */
using System.Text.Json.Nodes;
using Hosts;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Two-factor on-boarding sign-in (one-time code, push, FIDO2 key with PIN).</summary>
public class TwoFactorTests
{
    [Fact]
    public async Task OneTimeCodeFromTheEnrolledSecretSignsInAfterAWrongCode()
    {
        using var harness = new ClientHarness();
        var action = await StartAsync(harness, "bob");
        // A wrong code goes first, and the test waits for its errorMessage so the second attempt
        // is known to follow the rejection.
        await harness.Ui.CallAsync("loginMfaCode", new { pin = "000000" });
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "onBoardingOtp")?["errorMessage"] != null);
        // The valid code is computed from the "secret" field that the pending action carries.
        await harness.Ui.CallAsync("loginMfaCode", new { pin = StandInHosts.Totp((string)action["secret"]) });
        await harness.WaitForConnectedAsync();
        // Assert.Single requires exactly one recorded on-boarding request, and it must belong to
        // bob.
        Assert.Equal("bob", Assert.Single(harness.Hosts.Find("controller.on-boarding")).User);
    }

    [Fact]
    public async Task PushSignsIn()
    {
        using var harness = new ClientHarness();
        // The pending action must advertise push before the test asks for it.
        Assert.True((bool)(await StartAsync(harness, "pat"))["push"]);
        await harness.Ui.CallAsync("loginMfaPush");
        await harness.WaitForConnectedAsync();
        Assert.Equal("pat", (await harness.Hosts.WaitForAsync("controller.on-boarding")).User);
    }

    [Fact]
    public async Task SecurityKeyAsksForItsPinRefusesAWrongOneThenSignsIn()
    {
        using var harness = new ClientHarness();
        await StartAsync(harness, "fido");
        await harness.Ui.CallAsync("loginMfaFido2");
        // The PIN is only sent once the model reports that the key requires one.
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "onBoardingOtp") is { } a && (bool)a["fido2PinRequired"]);
        await harness.Ui.CallAsync("loginMfaFido2Pin", new { pin = "4321" });
        // PIN 4321 must produce this error text before the right PIN 1234 is tried.
        await harness.Ui.WaitForModelAsync(m => m.ToJsonString().Contains("The security key PIN is incorrect."));
        await harness.Ui.CallAsync("loginMfaFido2Pin", new { pin = "1234" });
        await harness.WaitForConnectedAsync();
        Assert.Equal("fido", (await harness.Hosts.WaitForAsync("controller.on-boarding")).User);
    }

    private static async Task<JsonNode> StartAsync(ClientHarness harness, string user)
    {
        await harness.OpenProfileAsync();
        await harness.Ui.CallAsync("loginCredentials", new { username = user, password = user + "-password" });
        // Returns only the pending action node, not the whole model.
        return UiClient.Pending(await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "onBoardingOtp")), "onBoardingOtp");
    }
}
