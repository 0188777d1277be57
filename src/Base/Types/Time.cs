using System;
using System.Globalization;

namespace Shared.Base.Types
{
    /// <summary>
    /// A point in time: seconds since the Unix epoch (UTC). The processing loops pass Time.Now.
    /// </summary>
    public readonly struct Time : IEquatable<Time>, IComparable<Time>
    {
        public Time(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static Time Now => new Time(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);

        public static Time operator +(Time time, TimePassed passed) => new Time(time.Seconds + passed.Seconds);
        public static Time operator -(Time time, TimePassed passed) => new Time(time.Seconds - passed.Seconds);
        public static TimePassed operator -(Time a, Time b) => new TimePassed(a.Seconds - b.Seconds);
        public static bool operator <(Time a, Time b) => a.Seconds < b.Seconds;
        public static bool operator >(Time a, Time b) => a.Seconds > b.Seconds;
        public static bool operator <=(Time a, Time b) => a.Seconds <= b.Seconds;
        public static bool operator >=(Time a, Time b) => a.Seconds >= b.Seconds;
        public static bool operator ==(Time a, Time b) => a.Seconds == b.Seconds;
        public static bool operator !=(Time a, Time b) => a.Seconds != b.Seconds;

        public bool Equals(Time other) => Seconds.Equals(other.Seconds);
        public override bool Equals(object obj) => obj is Time other && Equals(other);
        public override int GetHashCode() => Seconds.GetHashCode();
        public int CompareTo(Time other) => Seconds.CompareTo(other.Seconds);
        public override string ToString() => Seconds.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
