/*
 * Each test runs a ClientHarness session and answers pending actions with UI calls through Answer,
 * then waits for the model to show the effect. Some tests get their actions from the hosts after
 * sign-in. Others use SessionWithoutHostsAsync and put actions or profile configurations straight
 * into the StatusProvider or its ActionCenter. The checks cover the message-of-the-day lifecycle,
 * a password-expiry warning, accepting a controller profile configuration, UI answers to
 * untriggered actions, and an unsupported app shortcut next to a pending reason.
 */
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Tests.Support;
using Xunit;
using static Tests.Support.UiClient;

namespace Tests;

/// <summary>Controller-driven actions answered from the UI.</summary>
public class ControllerActionTests
{
    /// <summary>
    /// 64 'a' characters, used both in the profile URLs and in the configuring collective
    /// identifier.
    /// </summary>
    private static readonly string Fingerprint = new('a', 64);

    [Fact]
    public async Task MessageOfTheDayIsShownConfirmedAndNotShownAgain()
    {
        using var h = new ClientHarness();
        var motd = Pending(await h.SignInAsync(), "messageOfTheDay");
        Assert.Equal("Welcome to the stand-in.", (string)motd["message"]);
        var id = (string)motd["id"];
        // Activate sets active, deactivate clears it, and the response removes the message.
        await Answer(h, "activateUserAction", id, m => (bool?)Pending(m, "messageOfTheDay")?["active"] == true);
        await Answer(h, "deactivateUserAction", id, m => (bool?)Pending(m, "messageOfTheDay")?["active"] == false);
        await Answer(h, "respondMotd", id, m => Pending(m, "messageOfTheDay") == null);

        h.Ui.Forget();
        await h.Ui.CallAsync("logout");
        await h.Ui.WaitForModelAsync(m => UiClient.HasPending(m, "credentialsLogin"));
        await h.Ui.CallAsync("loginCredentials", new { username = "alice", password = "alice-password" });
        // After logging out and back in, the model is awaited until a site is connected; by then
        // the confirmed message must not be pending again.
        var model = await h.Ui.WaitForModelAsync(m => m["sites"]!.AsArray().Any(s => (string)s!["status"] == "connected"));
        Assert.Null(Pending(model, "messageOfTheDay"));
    }

    [Fact]
    public async Task PasswordExpiryWarningStaysOnBackAndGoesWhenRead()
    {
        using var h = new ClientHarness();
        var warning = Pending(await h.SignInAsync("erin"), "passwordExpiration");
        Assert.Equal("Your password expires in 7 days.", (string)warning["message"]);
        // Going back leaves the warning in WaitingForUserInput, which is read from the
        // StatusProvider.
        await Answer(h, "triggerUserActionBack", (string)warning["id"]);
        Assert.Equal(ActionState.WaitingForUserInput, ((UserAction)h.Factory.StatusProvider.GetUserActionFromId((string)warning["id"])).State);
        await Answer(h, "respondMessage", (string)warning["id"], m => Pending(m, "passwordExpiration") == null);
    }

    [Fact]
    public async Task ProfileConfigurationFromTheControllerIsAppliedWhenAccepted()
    {
        using var h = await SessionWithoutHostsAsync();
        var configured = Url("Configured", "saml");
        await h.Factory.StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
            new ProfileSettingsContract { ProfileUrls = [configured] }, new ConfiguringCollectiveIdentifier(Fingerprint, "127.0.0.1"), false);
        var model = await h.Ui.WaitForModelAsync(m => Pending(m, "profileConfigurationUpdate") != null);
        // Until the update is accepted, the configured profile must not be in the profile list.
        Assert.DoesNotContain(model["profiles"]!.AsArray(), p => (string)p!["name"] == "Configured");
        await Answer(h, "respondProfileConfigurationUpdate", (string)Pending(model, "profileConfigurationUpdate")["id"],
            m => Pending(m, "profileConfigurationUpdate") == null && m["profiles"]!.AsArray().Any(p => (string)p!["name"] == "Configured"));
    }

    /// <summary>Nothing in the client or the stand-ins raises these actions: they are put into the session's ActionCenter.</summary>
    [Theory]
    [InlineData("respondClientUpdate", ActionState.Submitted)]
    [InlineData("respondReconnectFallbackProfile", ActionState.Submitted)]
    [InlineData("respondCancelReconnectFallbackProfile", ActionState.Cancelled)]
    public async Task ActionsWithoutATriggerAreAnsweredFromTheUi(string method, ActionState state)
    {
        using var h = await SessionWithoutHostsAsync();
        var actionCenter = h.Factory.StatusProvider.ActionCenter;
        // Only the client update gets a fixed kind; the other two methods both answer a
        // ReconnectFallbackProfileAction.
        UserAction action = method == "respondClientUpdate" ? new NewClientUpdateAction() : new ReconnectFallbackProfileAction("fallback", "Reconnect?");
        actionCenter.RequestNewInput(action);
        await h.Ui.WaitForModelAsync(m => Pending(m, action.Type) != null);
        await Answer(h, method, action.Id);
        // Answering sets Submitted or Cancelled but leaves the action in the pending list. Only
        // the client update sets IsInformed.
        Assert.Equal(state, action.State);
        Assert.Contains(action, actionCenter.GetPendingConsumerActions());
        Assert.Equal(method == "respondClientUpdate", (action as NewClientUpdateAction)?.IsInformed == true);
    }

    [Fact]
    public async Task UnsupportedShortcutIsShownUntilReadAndAFallbackAnswerLeavesAReasonPending()
    {
        // The first pending action flagged notSupported, or null.
        static JsonNode Unsupported(JsonNode m) => m["pendingActions"]!.AsArray().FirstOrDefault(a => (bool?)a!["notSupported"] == true);
        using var h = new ClientHarness();
        await h.SignInAtGatewayAsync();
        // app-update provides the "desk" shortcut with an rdp URL; reason adds a pending reason
        // with the id why-1.
        await h.Hosts.SendToClientAsync("app-update", JsonNode.Parse("""{"apps":{"desk":{"name":"Desk","url":"rdp://desk.standin.test"}}}"""), "alice");
        await h.Hosts.SendToClientAsync("reason", new JsonObject { ["message"] = "Why?", ["claimSuffix"] = "why", ["actionIdentifier"] = "why-1" }, "alice");
        await h.Ui.WaitForModelAsync(m => m["appShortcuts"]?["desk"] != null && GatewayRequestTests.Has(m, "why-1"));
        // Triggering succeeds, yet it raises an unsupported notice that names the app.
        Assert.True((bool)(await h.Ui.CallAsync("appTriggered", new { id = "desk" }))["result"]);
        var notice = Unsupported(await h.Ui.WaitForModelAsync(m => Unsupported(m) != null));
        Assert.Contains("'Desk' cannot be opened", (string)notice["message"]);
        await Answer(h, "respondUnsupportedShortcut", (string)notice["id"], m => Unsupported(m) == null);

        // Fallback and unsupported-shortcut answers aimed at a reason id return false, and the
        // reason stays WaitingForUserInput.
        foreach (var method in new[] { "respondReconnectFallbackProfile", "respondCancelReconnectFallbackProfile", "respondUnsupportedShortcut" })
            Assert.False((bool)(await h.Ui.CallAsync(method, new { id = "why-1" }))["result"]);
        Assert.Equal(ActionState.WaitingForUserInput, ((UserAction)h.Factory.StatusProvider.GetUserActionFromId("why-1")).State);
    }

    private static async Task Answer(ClientHarness h, string method, string id, Func<JsonNode, bool> then = null)
    {
        h.Ui.Forget();
        // Every answer must report result true. The optional then waits for the model it should
        // produce.
        Assert.True((bool)(await h.Ui.CallAsync(method, new { id }))["result"]);
        if (then != null) await h.Ui.WaitForModelAsync(then);
    }

    /// <summary>
    /// The provider defaults to "local"; the controller address points at port 9 on localhost.
    /// </summary>
    private static string Url(string name, string provider = "local") =>
        $"evsatix://profile?controller=https://127.0.0.1:9/&fingerprint={Fingerprint}&provider={provider}&name={name}";

    private static async Task<ClientHarness> SessionWithoutHostsAsync()
    {
        // No hosts run. After ready and a provided profile URL, the wait is on
        // StatusProvider.ActionCenter, labelled "session".
        var h = new ClientHarness(startHosts: false);
        await h.Ui.CallAsync("ready");
        await h.Ui.CallAsync("setProvidedUrl", new { url = Url("Here") });
        await h.Ui.WaitAsync(() => h.Factory.StatusProvider.ActionCenter, "session");
        return h;
    }
}
