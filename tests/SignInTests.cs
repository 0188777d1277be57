using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Job 4: sign in with user name and password.</summary>
public class SignInTests
{
    [Fact]
    public async Task CredentialsSignInConnectsTheSites()
    {
        using var harness = new ClientHarness();
        var model = await harness.SignInAsync();
        Assert.Equal(["Site A", "Site B"], model["sites"]!.AsArray().Select(s => (string)s!["name"]).Order());
        var login = await harness.Hosts.WaitForAsync("gateway.login", r => r.Data?["error"] == null);
        Assert.Equal("alice", login.User);
    }
}
