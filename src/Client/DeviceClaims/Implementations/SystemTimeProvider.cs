/*
 * Supplies the system UTC clock to ITimeProvider users such as TimingMonitor.
 */
using System;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class SystemTimeProvider : ITimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
