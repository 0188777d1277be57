using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Gives the current device claims token and tells when a new one is built.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    event Action<DeviceClaimsToken> DeviceClaimsUpdated;
}
