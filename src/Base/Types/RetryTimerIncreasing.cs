namespace Shared.Base.Types
{
    /// <summary>
    /// A retry timer whose wait doubles on every restart, from minTimeout up to maxTimeout, and falls
    /// back to minTimeout on Reset.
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

        protected override TimePassed NextTimeout()
        {
            var timeout = _currentTimeout;
            var doubled = _currentTimeout.Seconds * 2;
            _currentTimeout = doubled > _maxTimeout.Seconds ? _maxTimeout : doubled;
            return timeout;
        }
    }
}
