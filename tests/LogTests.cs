using System.IO.Compression;
using System.Text.Json.Nodes;
using Shared.Debug;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Job 15: log packages saved for the UI and uploaded on the gateway's send-logs; profile links in logs.</summary>
public class LogTests
{
    [Fact]
    public async Task SaveLogsAndSendLogsPackTheApplicationLog()
    {
        using var harness = new ClientHarness();
        await harness.SignInAsync();
        await harness.Hosts.WaitForAsync("gateway.login", r => r.Data?["error"] == null);

        var zip = (string)(await harness.Ui.CallAsync("saveLogs"))["result"];
        try
        {
            Assert.Contains("logs/application/application.log", Entries(zip));
        }
        finally
        {
            File.Delete(zip);
        }

        var answer = await harness.Hosts.SendToClientAsync("send-logs", new JsonObject { ["id"] = "logs-1", ["hostname"] = "127.0.0.1" });
        Assert.Null(answer["error"]);
        var upload = await harness.Hosts.WaitForAsync("controller.logs");
        Assert.Equal("logs-1", (string)upload.Data!["id"]);
        Assert.Contains("logs/application/application.log", Entries((string)upload.Data["path"]));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("evsatix://profile?controller=ab", "evsatix://profile?controller=ab")]
    [InlineData("evsatix://profile?controller=https%3A%2F%2F127.0.0.1&fingerprint=00", "evsatix://profile?controller=htt...")]
    public void ProfileLinksAreTruncatedForTheLog(string link, string logged) =>
        Assert.Equal(logged, LogPackageHandler.TruncateProfileLink(link));

    private static List<string> Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(e => e.FullName).ToList();
    }
}
