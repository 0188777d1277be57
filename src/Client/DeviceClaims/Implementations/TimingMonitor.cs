using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Flags system sleep when the wall-clock gap between wake-ups exceeds the sleep interval plus
    /// the buffer. With the defaults, 1000 + 500 = 1500 ms, so a gap of 1600 ms counts as sleep. A
    /// forward jump of the clock is flagged the same way, while a backward jump is not.
    /// </summary>
    public class TimingMonitor : IDisposable
    {
        private Thread _monitoringThread;
        private volatile bool _stopRequested;
        private volatile bool _sleepDetected;
        private bool _disposed;
        private readonly int _sleepTimeMillis;
        private readonly int _maxRunTime;
        private readonly ITimeProvider _timeProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimingMonitor"/> class.
        /// </summary>
        /// <param name="sleepTimeMillis">The interval in milliseconds to sleep between checks.</param>
        /// <param name="bufferTimeMillis">The buffer time in milliseconds to allow for unexpected changes in system time.</param>
        /// <param name="timeProvider">The time provider to use for retrieving the current time.</param>
        public TimingMonitor(int sleepTimeMillis = 1000, int bufferTimeMillis = 500, ITimeProvider timeProvider = null)
        {
            _sleepTimeMillis = sleepTimeMillis;
            _maxRunTime = _sleepTimeMillis + bufferTimeMillis;
            _timeProvider = timeProvider ?? new SystemTimeProvider();
        }

        /// <summary>
        /// Checks if sleep has been detected.
        /// </summary>
        /// <returns>True if sleep is detected; otherwise, false.</returns>
        /// <exception cref="ThreadStateException">Thrown if monitoring thread has not been started.</exception>
        public bool SleepDetected()
        {
            if (_monitoringThread == null)
            {
                throw new ThreadStateException("Monitoring thread not started.");
            }

            return _sleepDetected;
        }

        public void Start()
        {
            if (_monitoringThread != null)
            {
                throw new InvalidOperationException("Monitor is already started.");
            }

            _stopRequested = false;
            _sleepDetected = false;

            _monitoringThread = new Thread(() =>
            {
                try
                {
                    var lastTime = _timeProvider.UtcNow;

                    while (!_stopRequested)
                    {
                        Thread.Sleep(_sleepTimeMillis);

                        // A stop requested during the sleep ends the loop without one more time
                        // check.
                        if (_stopRequested)
                        {
                            break;
                        }

                        DateTime currentTime = _timeProvider.UtcNow;
                        if ((currentTime - lastTime).TotalMilliseconds > _maxRunTime)
                        {
                            // The thread ends here and the flag stays true. SleepDetected keeps
                            // returning true after this.
                            _sleepDetected = true;
                            break;
                        }

                        lastTime = currentTime;
                    }
                }
                catch (ThreadInterruptedException)
                {
                    Log.Debug("Monitoring thread interrupted.");
                }
                catch (Exception e)
                {
                    Log.Error($"Unexpected error while monitoring: {e.Message}");
                }
            })
            {
                IsBackground = true, // To avoid preventing the application from exiting
                Name = "TimingMonitorThread"
            };

            _monitoringThread.Start();
        }

        public void Stop()
        {
            if (_monitoringThread is not { IsAlive: true })
            {
                return;
            }

            _stopRequested = true;
            // Waits up to two intervals, then Interrupt wakes Thread.Sleep with
            // ThreadInterruptedException, which the thread catches.
            if (!_monitoringThread.Join(_sleepTimeMillis * 2))
            {
                Log.Warn("Thread join timeout reached. Interrupting thread...");
                _monitoringThread.Interrupt();
            }

            // This join has no timeout.
            _monitoringThread.Join();
            _monitoringThread = null;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Stop();
            _disposed = true;
        }
    }
}
