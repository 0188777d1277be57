namespace Shared.Vpn
{
    /// <summary>
    /// Down: no tunnel. Connected: the tunnel to a gateway is open. Up: the gateway said it is ready.
    /// </summary>
    public enum VpnSiteStatus
    {
        Down,
        Connected,
        Up
    }
}
