using System.Text.Json.Nodes;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>The gateway's requests reach the user as actions; the UI's answers go back.</summary>
public class GatewayRequestTests
{
    private const string MfaProvider = "6f1d2c4e-0b5a-4c1e-9a57-1a2b3c4d5e05";

    [Theory]
    [InlineData("otp-authentication", "respondMfaCode", "pin", "135790", "controller.otp")]
    [InlineData("password-authentication", "respondEnterPassword", "password", "carol-password", "controller.enter-password")]
    [InlineData("reason", "respondReason", "reason", "Quarterly audit", "controller.otp")]
    public async Task RemedyAnswerBringsANewClaimsTokenToTheGateway(string request, string respond, string field, string answer, string record)
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync("carol");
        await harness.Hosts.SendToClientAsync(request, new JsonObject
        {
            ["providerId"] = MfaProvider, ["message"] = "Site A needs more.", ["claimSuffix"] = "extra",
            ["actionIdentifier"] = "t1", ["name"] = "", ["displayName"] = "Extra"
        }, "carol");
        await harness.Ui.WaitForModelAsync(m => Has(m, "t1"));
        var seen = harness.Ui.Notifications("setModel").Count;

        Assert.True((bool)(await harness.Ui.CallAsync(respond, new Dictionary<string, string> { ["id"] = "t1", [field] = answer }))["result"]);
        Assert.True((bool)(await harness.Hosts.WaitForAsync(record, r => (string)r.Data["claimSuffix"] == "extra")).Data["accepted"]);
        await harness.Hosts.WaitForAsync("gateway.update-tokens", r => r.Data["mfa"]!.AsArray().Any(s => (string)s == "extra"));
        await harness.Ui.WaitForModelAsync(m => !Has(m, "t1"), after: seen);
    }

    [Fact]
    public async Task NoticesAndOneOfGroupsShowUntilAcknowledged()
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync();
        var claimsTokenId = (string)harness.Hosts.Find("gateway.login")[0].Data["claimsTokenId"];
        (string method, string json)[] requests =
        [
            ("display-message", """{"message":"Maintenance tonight.","actionIdentifier":"notice-1"}"""),
            ("token-renewal-notification", $$"""{"id":"{{claimsTokenId}}","timeLeft":120}"""),
            ("token-revocation", $$"""{"id":"{{claimsTokenId}}","reason":"policy change","timeLeft":60}"""),
            ("session-removed", """{"reason":"removed by admin"}"""),
            ("remedy-actions-one-of", """{"groupId":"g1","displayName":"Access","actions":[{"type":"display-message","message":"Call the desk.","actionIdentifier":"d1"},{"type":"reason","message":"Why?","actionIdentifier":"r1","claimSuffix":"why"}]}""")
        ];
        foreach (var (method, json) in requests)
            Assert.Null((await harness.Hosts.SendToClientAsync(method, JsonNode.Parse(json), "alice"))["error"]);
        string[] notices = ["notice-1", "token-renewal-notification", "token-revocation", "session-removed", "d1"];
        var model = await harness.Ui.WaitForModelAsync(m => notices.Append("r1").All(id => Has(m, id)));
        JsonNode Action(string id) => model["pendingActions"]!.AsArray().First(a => (string)a!["id"] == id);
        Assert.All(notices, id => Assert.Equal("displayMessage", (string)Action(id)["type"]));
        Assert.Equal(["g1"], Action("r1")["groupIds"]!.AsArray().Select(g => (string)g));
        Assert.Contains("2 minutes", (string)Action("token-renewal-notification")["message"]);
        Assert.Contains("policy change", (string)Action("token-revocation")["message"]);
        Assert.Contains("removed by admin", (string)Action("session-removed")["message"]);
        var seen = harness.Ui.Notifications("setModel").Count;

        foreach (var id in notices)
            Assert.True((bool)(await harness.Ui.CallAsync("respondMessage", new { id }))["result"]);
        await harness.Ui.WaitForModelAsync(m => !notices.Append("r1").Any(id => Has(m, id)), after: seen);
        Assert.Empty(harness.Hosts.Find("controller.otp"));
    }

    [Fact]
    public async Task TwoGatewaysAskingWhileTheUiAnswersAreAllAnswered()
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync();
        string[] answered = [];
        for (var round = 0; round < 40; round++)
        {
            var notices = new[] { "Site A", "Site B" }.SelectMany(site => Enumerable.Range(0, 5).Select(n => (site, id: $"{site}-{round}-{n}"))).ToArray();
            var answers = await Task.WhenAll(notices.Select(notice => harness.Hosts.SendToClientAsync("display-message",
                    new JsonObject { ["message"] = "Notice from " + notice.site, ["actionIdentifier"] = notice.id }, "alice", site: notice.site))
                .Concat(answered.Select(id => harness.Ui.CallAsync("respondMessage", new { id }))));
            Assert.All(answers, answer => Assert.True(answer["error"] == null, answer.ToJsonString()));
            answered = notices.Select(notice => notice.id).ToArray();
        }
        await harness.Ui.WaitAsync(() => harness.Ui.LastModel is { } m && answered.All(id => Has(m, id)) && m["pendingActions"]!.AsArray().Count(a => (string)a!["type"] == "displayMessage") == answered.Length
            ? m : null, "model of the last notices");
    }

    [Fact]
    public async Task SendLogsUploadsALogPackage()
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync();
        var answer = await harness.Hosts.SendToClientAsync("send-logs", new JsonObject { ["id"] = "log-7", ["hostname"] = "127.0.0.1" }, "alice");
        Assert.Null(answer["error"]);
        var upload = await harness.Hosts.WaitForAsync("controller.logs", r => (string)r.Data["id"] == "log-7");
        Assert.Contains("logs/application/application.log", LogTests.Entries((string)upload.Data["path"]));

        var error = (await harness.Hosts.SendToClientAsync("send-logs", new JsonObject { ["hostname"] = "127.0.0.1" }, "alice"))["error"]!;
        Assert.Equal(-32000, (int)error["code"]);
        Assert.Equal("Failed to collect logs. HTTP 404 Not Found", (string)error["message"]);
    }

    internal static bool Has(JsonNode model, string id) => model["pendingActions"]!.AsArray().Any(a => (string)a!["id"] == id);
}
