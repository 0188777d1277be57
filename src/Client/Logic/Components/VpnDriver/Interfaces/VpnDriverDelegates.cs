// VpnDriverLogic already declares the idle-status delegate (uint secondsIdle); drivers use that one.
global using NetworkIdleStatusDelegate = Shared.Client.Logic.Components.VpnDriver.VpnDriverLogic.NetworkIdleStatusDelegate;

using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void ConnectionChangedDelegate(bool connected);

    public delegate void ErrorDelegate(VpnErrorCode code, string message);

    /// <summary>
    /// Carries the whole set of site statuses together with the two address strings reported
    /// alongside it.
    /// </summary>
    public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

    /// <summary>
    /// The message is typed object, so handlers cast it to whatever the driver delivers.
    /// </summary>
    public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);

    public delegate void ControlChannelErrorReceivedDelegate(string siteId);
}
