using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// A point in time: seconds since the Unix epoch (UTC). The processing loops pass Time.Now.
    /// </summary>
    public readonly struct Time
    {
        public Time(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static Time Now => new Time(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);

        public static Time operator +(Time time, TimePassed passed) => new Time(time.Seconds + passed.Seconds);
        public static bool operator <=(Time a, Time b) => a.Seconds <= b.Seconds;
        public static bool operator >=(Time a, Time b) => a.Seconds >= b.Seconds;
    }
}
