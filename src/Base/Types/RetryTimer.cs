namespace Shared.Base.Types
{
    /// <summary>
    /// Paces retries of a processing loop. The behavior says how HasTimedOut answers:
    /// Nothing - not started (after construction or Reset): timed out at once, or after a buffer
    /// added since; Normal - running: timed out once the timeout (plus buffers) has passed since
    /// RestartTimer; Inactive - not pacing: always timed out; ForceNeverTimeout - never timed out,
    /// kept until a behavior is set explicitly (property or RestartTimer's argument).
    /// </summary>
    public class RetryTimer
    {
        public enum Behavior
        {
            Nothing,
            Normal,
            Inactive,
            ForceNeverTimeout
        }

        private readonly TimePassed _timeout;
        private Time? _timeoutAt;
        private TimePassed _pendingBuffer;

        public RetryTimer(TimePassed timeout, Behavior behavior)
        {
            _timeout = timeout;
            TimeoutBehavior = behavior;
        }

        public Behavior TimeoutBehavior { get; set; }

        public bool HasTimedOut(Time currentTime)
        {
            switch (TimeoutBehavior)
            {
                case Behavior.Inactive:
                    return true;
                case Behavior.ForceNeverTimeout:
                    return false;
            }

            if (_timeoutAt == null)
            {
                if (_pendingBuffer <= 0)
                {
                    return true;
                }

                // A buffer added while the timer was not running counts from the first check.
                _timeoutAt = currentTime + _pendingBuffer;
                _pendingBuffer = 0;
            }

            return currentTime >= _timeoutAt.Value;
        }

        /// <summary>
        /// Starts a new wait from currentTime. Without a behavior the timer runs Normal, unless it
        /// is forced never to time out.
        /// </summary>
        public void RestartTimer(Time currentTime, Behavior? behavior = null)
        {
            var retrying = TimeoutBehavior == Behavior.Normal;
            if (behavior.HasValue)
            {
                TimeoutBehavior = behavior.Value;
            }
            else if (TimeoutBehavior != Behavior.ForceNeverTimeout)
            {
                TimeoutBehavior = Behavior.Normal;
            }

            _timeoutAt = currentTime + NextTimeout(retrying) + _pendingBuffer;
            _pendingBuffer = 0;
        }

        /// <summary>
        /// Stops the wait, so the timer is timed out again (ForceNeverTimeout stays).
        /// </summary>
        public virtual void Reset()
        {
            _timeoutAt = null;
            _pendingBuffer = 0;
            if (TimeoutBehavior != Behavior.ForceNeverTimeout)
            {
                TimeoutBehavior = Behavior.Nothing;
            }
        }

        /// <summary>
        /// Lengthens the current wait; on a timer that is not running, delays its next timeout by
        /// the buffer counted from the next check.
        /// </summary>
        public void AddTimeoutBuffer(TimePassed buffer)
        {
            if (_timeoutAt.HasValue)
            {
                _timeoutAt = _timeoutAt.Value + buffer;
            }
            else
            {
                _pendingBuffer += buffer;
            }
        }

        /// <summary>
        /// The wait that RestartTimer starts.
        /// </summary>
        protected virtual TimePassed NextTimeout(bool retrying) => _timeout;
    }
}
