using Shared.Base.Types;
using Xunit;
using Behavior = Shared.Base.Types.RetryTimer.Behavior;

namespace Tests;

/// <summary>The increasing retry timer of the VPN driver loop (sites through either driver).</summary>
public class RetryTimerTests
{
    private static readonly Time T = new(1000);

    /// <summary>r = restart (its wait is recorded), x = Reset, i = Inactive (a good pass of the driver loop).</summary>
    [Fact]
    public void IncreasingTimerDoublesOnlyWhileRetrying()
    {
        var timer = new RetryTimerIncreasing(1, 30, Behavior.Inactive);
        var seen = new List<int>();
        foreach (var step in "rrrrrrrxrir")
        {
            if (step == 'x') timer.Reset();
            else if (step == 'i') timer.TimeoutBehavior = Behavior.Inactive;
            else
            {
                timer.RestartTimer(T);
                seen.Add(Enumerable.Range(0, 100).First(s => timer.HasTimedOut(T + s)));
            }
        }
        Assert.Equal("1,2,4,8,16,30,30,1,1", string.Join(",", seen));
    }
}
