/*
 * Starts the client without hosts and checks the UI socket: ready is answered and followed by an
 * Idle model, and quit ends the app. A listener restart pings the connected UI, and only one UI is
 * served at a time.
 */
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Start the client and serve the UI.</summary>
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
        // The app task must end within 20 s of quit.
        Assert.True(harness.AppTask.Wait(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task PingReachesTheConnectedUi()
    {
        using var harness = new ClientHarness(startHosts: false);
        await harness.Ui.CallAsync("ready");
        // A listener restart must end with a ping notification to the UI already connected.
        await harness.App.RestartServiceListenerIfNeededAsync();
        await harness.Ui.WaitAsync(() => harness.Ui.Notifications("ping").FirstOrDefault(), "ping");
    }

    [Fact]
    public async Task OneUiAtATimeAndLosingTheLastQuitsAfterTenSeconds()
    {
        using var harness = new ClientHarness(startHosts: false);
        var socket = Path.Combine(harness.DataDirectory, "ui.sock");
        await harness.Ui.CallAsync("ready");
        // The first UI leaves, then a second UI connects and a third is closed within 5 s.
        harness.Ui.Dispose();
        await Task.Delay(3000);
        using var second = new UiClient(socket);
        using var refused = new UiClient(socket);
        await refused.WaitAsync(() => refused.Closed ? "closed" : null, "refusal", 5);
        // Counting the 3 s before, the app has now run about 12 s since the first UI left, so the
        // second UI's connection must have kept it alive past ten seconds.
        await Task.Delay(9000);
        Assert.False(harness.AppTask.IsCompleted);
        Assert.Null((await second.CallAsync("ready"))["error"]);

        second.Dispose();
        // Once the second UI leaves, the app still runs after 6 s and must end within 10 s more.
        await Task.Delay(6000);
        Assert.False(harness.AppTask.IsCompleted);
        Assert.True(harness.AppTask.Wait(TimeSpan.FromSeconds(10)));
    }
}
