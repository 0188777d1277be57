namespace Shared.Base.Types
{
    /// <summary>
    /// A retry timer whose wait doubles on every restart while it is retrying (Normal), from minTimeout
    /// up to maxTimeout; it starts again from minTimeout on Reset or when restarted from another behavior.
    /// </summary>
    public class RetryTimerIncreasing : RetryTimer
    {
        private readonly TimePassed _minTimeout;
        private readonly TimePassed _maxTimeout;
        private TimePassed _currentTimeout;

        public RetryTimerIncreasing(TimePassed minTimeout, TimePassed maxTimeout, Behavior behavior)
            : base(minTimeout, behavior)
        {
            _minTimeout = minTimeout;
            _maxTimeout = maxTimeout;
            _currentTimeout = minTimeout;
        }

        public override void Reset()
        {
            base.Reset();
            _currentTimeout = _minTimeout;
        }

        protected override TimePassed NextTimeout(bool retrying)
        {
            var timeout = retrying ? _currentTimeout : _minTimeout;
            var doubled = timeout.Seconds * 2;
            _currentTimeout = doubled > _maxTimeout.Seconds ? _maxTimeout : doubled;
            return timeout;
        }
    }
}
