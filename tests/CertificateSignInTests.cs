/*
 * Runs the full client through ClientHarness, drives it with UI calls and checks the requests the
 * hosts record. One test copies a ready-made unprotected PKCS#12 file into the client's
 * certificates folder and signs in by thumbprint. The other issues a PIN-protected file after the
 * profile is open, then takes the certificateLogin action through its states with Step. Those
 * states are refresh, PIN prompt, cancel, wrong PIN, right PIN, and then re-login with PIN caching
 * on and off.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Sign in with a user certificate (thumbprint, PIN, PIN cancel, refresh of the list, cached PIN).</summary>
public class CertificateSignInTests
{
    [Fact]
    public async Task IssuedCertificateSignsInByThumbprint()
    {
        using var harness = new ClientHarness();
        // The certificates folder is created under the harness data directory if it is missing.
        // The client is expected to list files placed there.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(harness.DataDirectory, "certificates")).FullName, "alice.p12");
        File.Copy(Path.Combine(harness.Hosts.Dir, "user-certificates", "alice.p12"), file);
        // A null password opens the unprotected file. The thumbprint is the id the pending action
        // lists.
        var thumbprint = X509CertificateLoader.LoadPkcs12FromFile(file, null).Thumbprint;
        var model = await harness.OpenProfileAsync("certificate", "certificateLogin");
        Assert.Contains(thumbprint, UiClient.Pending(model, "certificateLogin")!["certificates"]!.AsArray().Select(c => (string)c!["id"]));
        await harness.Ui.CallAsync("loginCertificate", new { thumbprint });
        await harness.WaitForConnectedAsync();
        var login = await harness.Hosts.WaitForAsync("controller.authentication");
        Assert.Equal("alice", login.User);
        // The authentication request must carry a signature made with the certificate.
        Assert.NotNull(login.Data!["signedData"]);
    }

    [Fact]
    public async Task ProtectedCertificateAsksForThePin()
    {
        using var harness = new ClientHarness();
        await harness.OpenProfileAsync("certificate", "certificateLogin");
        // Keeping credentials and PIN caching are both switched on, so a later login can go
        // without the PIN prompt.
        Assert.True((bool)(await harness.Ui.CallAsync("setKeepCredentials", new { enabled = true }))["result"]);
        Assert.True((bool)(await harness.Ui.CallAsync("setPinCaching", new { pinCaching = true }))["result"]);
        // Written after the profile is open, so it appears only after the refresh below, which
        // must then list exactly one certificate.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(harness.DataDirectory, "certificates")).FullName, "erin.p12"),
            harness.Hosts.Pki.IssueUserPkcs12("erin", "1234"));
        await Step(harness, "loginCertificateRefresh", null, a => a["certificates"]!.AsArray().Count == 1);
        await Step(harness, "loginCertificate", new { thumbprint = "erin" }, a => (bool)a["showPinUi"]);
        // Cancelling the PIN hides the prompt but leaves the action waiting for input.
        await Step(harness, "loginCertificatePinCancel", null, a => !(bool)a["showPinUi"]);
        await Step(harness, "loginCertificate", new { thumbprint = "erin" }, a => (bool)a["showPinUi"]);
        // A wrong PIN keeps the prompt open and sets errorMessage.
        await Step(harness, "loginCertificatePin", new { pin = "4321" }, a => (bool)a["showPinUi"] && a["errorMessage"] != null);
        // Called directly, not through Step, because after a correct PIN the action is expected to
        // leave WaitingForUserInput.
        await harness.Ui.CallAsync("loginCertificatePin", new { pin = "1234" });
        await harness.WaitForConnectedAsync();
        Assert.Equal("erin", (await harness.Hosts.WaitForAsync("controller.authentication")).User);
        await Step(harness, "logout", null, _ => true);
        // With caching on, the cached PIN is used: no prompt, and the client connects again.
        await Step(harness, "loginCertificate", new { thumbprint = "erin" }, a => !(bool)a["showPinUi"]);
        await harness.WaitForConnectedAsync();
        Assert.True((bool)(await harness.Ui.CallAsync("setPinCaching", new { pinCaching = false }))["result"]);
        await Step(harness, "logout", null, _ => true);
        // After caching is turned off, the next login asks for the PIN once more.
        await Step(harness, "loginCertificate", new { thumbprint = "erin" }, a => (bool)a["showPinUi"]);
    }

    /// <summary>
    /// Forget, call, then wait until the certificateLogin action is back in WaitingForUserInput and
    /// until holds for it.
    /// </summary>
    private static async Task Step(ClientHarness harness, string method, object parameters, Func<JsonNode, bool> until)
    {
        harness.Ui.Forget();
        await harness.Ui.CallAsync(method, parameters);
        await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "certificateLogin") is { } a && (string)a["state"] == "WaitingForUserInput" && until(a));
    }
}
