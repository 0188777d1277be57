using System.Threading;

namespace Shared.Communication
{
    public static class CommunicationHelper
    {
        private const int DefaultTimeoutMilliseconds = 30_000;

        /// <summary>
        /// A token source that cancels itself after the timeout; 0 (or less) takes the default of
        /// 30 seconds. The caller disposes it.
        /// </summary>
        public static CancellationTokenSource GetTimeoutTokenSource(int timeoutMilliseconds = 0)
        {
            return new CancellationTokenSource(timeoutMilliseconds > 0 ? timeoutMilliseconds : DefaultTimeoutMilliseconds);
        }
    }
}
