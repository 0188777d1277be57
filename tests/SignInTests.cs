/*
 * Signs in with user name and password, checks how refused sign-ins are shown, and checks that
 * remembered credentials work again after a logout.
 */
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Sign in with user name and password.</summary>
public class SignInTests
{
    /// <summary>
    /// The refusal text must appear as errorMessage.message on the pending credentialsLogin action,
    /// and the client must not connect; dave is refused for lack of a free licence.
    /// </summary>
    [Theory]
    [InlineData("alice", "wrong", "The user name or password is incorrect.")]
    [InlineData("dave", "dave-password", "The controller has no free user licence. Please contact your administrator.")]
    public async Task RefusedSignInShowsTheErrorOnTheLoginAction(string username, string password, string error)
    {
        using var harness = new ClientHarness();
        await harness.OpenProfileAsync();
        await harness.Ui.CallAsync("loginCredentials", new { username, password });
        var model = await harness.Ui.WaitForModelAsync(m => UiClient.Pending(m, "credentialsLogin")?["errorMessage"] != null);
        Assert.Equal(error, (string)UiClient.Pending(model, "credentialsLogin")!["errorMessage"]!["message"]);
        Assert.NotEqual("Connected", (string)model["connectionStatus"]);
    }

    [Fact]
    public async Task RememberedCredentialsSignInAgainAfterLogout()
    {
        using var harness = new ClientHarness();
        await harness.OpenProfileAsync();
        await harness.Ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = true });
        await harness.WaitForConnectedAsync();
        // keepCredentials is turned on after a rememberMe sign-in, so after logout the credentials
        // form offers useStoredCredentials.
        await harness.Ui.CallAsync("setKeepCredentials", new { enabled = true });
        harness.Ui.Forget();
        await harness.Ui.CallAsync("logout");
        var model = await harness.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "credentialsLogin"));
        Assert.True((bool)UiClient.Pending(model, "credentialsLogin")!["useStoredCredentials"]);
        // An empty user name and password with useStoredCredentials still connects, so the stored
        // pair is used; the controller must see alice authenticate twice.
        await harness.Ui.CallAsync("loginCredentials", new { username = "", password = "", useStoredCredentials = true });
        await harness.WaitForConnectedAsync();
        Assert.Equal(2, harness.Hosts.Find("controller.authentication").Count(r => r.User == "alice"));
    }
}
