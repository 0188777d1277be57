using Shared.Base.Types;
using Xunit;
using Behavior = Shared.Base.Types.RetryTimer.Behavior;

namespace Tests;

/// <summary>Jobs 10-17: the retry timers' behaviours as the session's loops (controller, driver, gateway, network check) use them.</summary>
public class RetryTimerTests
{
    private static readonly Time T = new(1000);

    [Fact]
    public void InactiveAlwaysTimesOutAndARestartWaitsTheTimeoutPlusBuffers()
    {
        var timer = new RetryTimer(30, Behavior.Inactive);
        Assert.True(timer.HasTimedOut(T) && timer.HasTimedOut(T));
        timer.RestartTimer(T);
        Assert.Equal(Behavior.Normal, timer.TimeoutBehavior);
        timer.AddTimeoutBuffer(3);
        Assert.False(timer.HasTimedOut(T + 32.9));
        Assert.True(timer.HasTimedOut(T + 33));
    }

    [Fact]
    public void ResetTimesOutAtOnceOrABufferAfterTheNextCheck()
    {
        var timer = new RetryTimer(30, Behavior.Normal);
        timer.RestartTimer(T);
        timer.Reset();
        Assert.True(timer.HasTimedOut(T + 1));
        timer.AddTimeoutBuffer(3);
        Assert.False(timer.HasTimedOut(T + 10));
        Assert.False(timer.HasTimedOut(T + 12.9));
        Assert.True(timer.HasTimedOut(T + 13));
    }

    [Fact]
    public void ForceNeverTimeoutHoldsUntilABehaviorIsSet()
    {
        var timer = new RetryTimer(1, Behavior.Normal) { TimeoutBehavior = Behavior.ForceNeverTimeout };
        timer.RestartTimer(T);
        timer.Reset();
        Assert.False(timer.HasTimedOut(T + 1000));
        timer.TimeoutBehavior = Behavior.Nothing;
        Assert.True(timer.HasTimedOut(T + 1000));
    }

    /// <summary>r = restart (its wait is recorded), x = Reset, i = Inactive (a good pass of the driver loop).</summary>
    [Theory]
    [InlineData("rrrrrrr", "1,2,4,8,16,30,30")]
    [InlineData("rrrxr", "1,2,4,1")]
    [InlineData("ririr", "1,1,1")]
    public void IncreasingTimerDoublesOnlyWhileRetrying(string steps, string waits)
    {
        var timer = new RetryTimerIncreasing(1, 30, Behavior.Inactive);
        var seen = new List<int>();
        foreach (var step in steps)
        {
            if (step == 'x') timer.Reset();
            else if (step == 'i') timer.TimeoutBehavior = Behavior.Inactive;
            else
            {
                timer.RestartTimer(T);
                seen.Add(Enumerable.Range(0, 100).First(s => timer.HasTimedOut(T + s)));
            }
        }
        Assert.Equal(waits, string.Join(",", seen));
    }
}
