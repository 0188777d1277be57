using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// A VPN driver as VpnDriverLogic drives it.
    /// </summary>
    public interface IVpnDriver
    {
        event ErrorDelegate OnError;
        event SiteStatusChangedDelegate OnSiteStatusChanged;
        event ConnectionChangedDelegate OnConnectionChanged;
        event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        string DriverName { get; }
        bool Connected { get; }
        bool OutOfSync { get; }

        void Connect();
        void Close();
        void SetLogLevel(LogLevel logLevel);
        void SynchronizeSiteConfig(SiteConfig siteConfig);
        void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);

        /// <summary>
        /// Asks the driver to log diagnostics; drivers without any do nothing.
        /// </summary>
        void LogExtraInfo()
        {
        }
    }
}
