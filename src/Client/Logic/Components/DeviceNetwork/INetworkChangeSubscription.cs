using System;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// A subscription to the OS network address changes; Dispose ends it.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}
