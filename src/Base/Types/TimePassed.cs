using System;
using System.Globalization;

namespace Shared.Base.Types
{
    /// <summary>
    /// A duration in seconds.
    /// </summary>
    public readonly struct TimePassed : IEquatable<TimePassed>, IComparable<TimePassed>
    {
        public TimePassed(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static implicit operator TimePassed(double seconds) => new TimePassed(seconds);

        public static TimePassed operator +(TimePassed a, TimePassed b) => new TimePassed(a.Seconds + b.Seconds);
        public static TimePassed operator -(TimePassed a, TimePassed b) => new TimePassed(a.Seconds - b.Seconds);
        public static bool operator <(TimePassed a, TimePassed b) => a.Seconds < b.Seconds;
        public static bool operator >(TimePassed a, TimePassed b) => a.Seconds > b.Seconds;
        public static bool operator <=(TimePassed a, TimePassed b) => a.Seconds <= b.Seconds;
        public static bool operator >=(TimePassed a, TimePassed b) => a.Seconds >= b.Seconds;
        public static bool operator ==(TimePassed a, TimePassed b) => a.Seconds == b.Seconds;
        public static bool operator !=(TimePassed a, TimePassed b) => a.Seconds != b.Seconds;

        public bool Equals(TimePassed other) => Seconds.Equals(other.Seconds);
        public override bool Equals(object obj) => obj is TimePassed other && Equals(other);
        public override int GetHashCode() => Seconds.GetHashCode();
        public int CompareTo(TimePassed other) => Seconds.CompareTo(other.Seconds);
        public override string ToString() => Seconds.ToString("0.###", CultureInfo.InvariantCulture) + "s";
    }
}
