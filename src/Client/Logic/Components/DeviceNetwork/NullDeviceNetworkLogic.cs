/*
 * No-op device network logic: declares the three events but never raises them, and relies on the
 * interface's empty default methods.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;

    public void Dispose()
    {
        // Deliberately left empty. Nothing to dispose.
    }
}
