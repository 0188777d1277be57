/*
 * Duration in seconds, with arithmetic, comparison and an implicit conversion from double.
 */
namespace Shared.Base.Types
{
    /// <summary>
    /// A duration in seconds.
    /// </summary>
    public readonly struct TimePassed
    {
        public TimePassed(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        /// <summary>
        /// Lets callers assign and compare plain numbers, as RetryTimer does with "_pendingBuffer =
        /// 0" and "_pendingBuffer &lt;= 0".
        /// </summary>
        public static implicit operator TimePassed(double seconds) => new TimePassed(seconds);

        public static TimePassed operator +(TimePassed a, TimePassed b) => new TimePassed(a.Seconds + b.Seconds);
        public static bool operator <=(TimePassed a, TimePassed b) => a.Seconds <= b.Seconds;
        public static bool operator >=(TimePassed a, TimePassed b) => a.Seconds >= b.Seconds;
    }
}
