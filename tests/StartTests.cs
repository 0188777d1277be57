using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Job 1: start the client and serve the UI.</summary>
public class StartTests
{
    [Fact]
    public async Task ReadyGetsTheModelAndQuitEndsTheClient()
    {
        using var harness = new ClientHarness(startHosts: false);
        var answer = await harness.Ui.CallAsync("ready");
        Assert.Null(answer["error"]);
        var model = await harness.Ui.WaitForModelAsync(m => m["connectionStatus"] != null);
        Assert.Equal("Idle", (string)model["connectionStatus"]);

        await harness.Ui.CallAsync("quit");
        Assert.True(harness.AppTask.Wait(TimeSpan.FromSeconds(20)));
    }
}
