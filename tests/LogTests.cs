using System.IO.Compression;
using System.Text.Json.Nodes;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Logs: log packages saved for the UI (uploads on send-logs: GatewayRequestTests).</summary>
public class LogTests
{
    [Fact]
    public async Task SaveLogsPacksTheApplicationLogAndTheAppShortcuts()
    {
        using var harness = new ClientHarness();
        await harness.SignInAtGatewayAsync("erin");
        await harness.Ui.WaitForModelAsync(m => m["appShortcuts"]?["wiki"] != null);

        var zip = (string)(await harness.Ui.CallAsync("saveLogs"))["result"];
        try
        {
            Assert.Contains("logs/application/application.log", Entries(zip));
            using var archive = ZipFile.OpenRead(zip);
            using var shortcuts = new StreamReader(archive.GetEntry("info/app-shortcuts.json")!.Open());
            Assert.Equal("Wiki", (string)JsonNode.Parse(shortcuts.ReadToEnd())!["apps"]!["wiki"]!["name"]);
        }
        finally
        {
            File.Delete(zip);
        }
    }

    internal static List<string> Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(e => e.FullName).ToList();
    }
}
