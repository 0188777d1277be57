/*
 * Connection states of the driver-service link and their change callback.
 */
namespace Shared.Client.Logic.Components.VpnDriver
{
    public enum VpnDriverCommunicationStatus
    {
        Connected,
        Disconnected
    }

    public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);
}
