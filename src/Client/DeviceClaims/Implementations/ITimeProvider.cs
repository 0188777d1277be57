using System;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Puts the current UTC time behind an interface so that it can be replaced.
    /// </summary>
    public interface ITimeProvider
    {
        DateTime UtcNow { get; }
    }
}
