/*
 * Three parameterless callback types for suspend, resume and address-change notifications.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Suspend();

public delegate void Resume();

public delegate void IpAddressChange();
