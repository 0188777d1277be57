/*
 * Contract for device network logic: three events, plus Initialize, Process and ResetTimeout,
 * which default to empty bodies so implementers may omit them.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic:IDisposable
{
    event Suspend OnSuspend;
    event Resume OnResume;
    event IpAddressChange OnIpAddressChange;

    public void Initialize() {}

    public void Process(Time currentTime) {}

    public void ResetTimeout(int? addSeconds = null) {}
}
