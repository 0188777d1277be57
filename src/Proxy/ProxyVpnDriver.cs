using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Proxy
{
    public class ProxyVpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
    {

        public event ErrorDelegate? OnError;
        public event SiteStatusChangedDelegate? OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate? OnConnectionChanged;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
        public bool OutOfSync { get; private set; }

        private bool _connected;
        private SiteConfig? _siteConfig;
        private readonly ProxyVpnDevice _proxyVpnDevice;

        public bool Connected
        {
            get => _connected;
            // The event fires on every assignment, even when the value does not change.
            private set
            {
                _connected = value;
                OnConnectionChanged?.Invoke(_connected);
            }
        }

        /// <summary>
        /// The driver name. Must be unique.
        /// </summary>
        public string DriverName => "SDP_PROXY Driver";

        public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
        {
            _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
            _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
            _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
            _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
        }

        public void Connect()
        {
            _proxyVpnDevice.Connect();
            // Set before Connected so that OnConnectionChanged handlers already see OutOfSync as
            // true. It stays true until SynchronizeSiteConfig deploys a config.
            OutOfSync = true;
            Connected = true;
        }

        /// <summary>
        /// Stops the extension as applicable and cleans up resources.
        /// Do NOT throw from this method.
        /// </summary>
        public void Dispose()
        {
            Log.Info("Disposing ProxyVpnDriver");
            Close();
        }

        /// <summary>
        /// Stops the extension as applicable. Do NOT throw from this method.
        /// </summary>
        public void Close()
        {
            UnDeploy();
        }

        /// <summary>
        /// Removes the possible overlay network attached to the adapter. Does not remove the adapter.
        /// Closes any net_pipe connections to the service related to the adapter.
        /// Do NOT throw from this method.
        /// </summary>
        public void UnDeploy()
        {
            // Raises OnConnectionChanged(false) even if the driver was already disconnected.
            Connected = false;
            OutOfSync = false;
            // Clearing the stored config means the first sync after a reconnect deploys again,
            // even with an equal config.
            _siteConfig = null;
            _proxyVpnDevice.Logout(true);
        }

        /// <summary>
        /// Driver have to parse the siteConfig and remove entities from cached configs
        /// generate emphemeral keys and certs and publish a message containing simplified
        /// deployment configuration to the adapter. The adapter is responsible of setting
        /// up its own internal data structures that are required to correctly deploy
        /// the site.
        /// </summary>
        /// <param name="siteConfig"></param>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // Returns early while disconnected, so configs arriving before Connect are dropped. It
            // also returns when the config equals the last one deployed, which avoids redeploying
            // the same config.
            if (!Connected || _siteConfig == siteConfig)
            {
                return;
            }

            Log.Debug($"Site Config received to deploy '{siteConfig}'");

            var vpnDeployment = Shared.Vpn.SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig);
            var json = Serializer.ToJson(vpnDeployment);
            Shared.Debug.Log.Debug("Deploying '" + json + "'.");

            _proxyVpnDevice.Deploy(
                json,
                siteConfig.ClientCertificateP12,
                siteConfig.CaCert
            );
            // Kept and cleared only after Deploy returns without throwing, so a failed config is
            // deployed again on the next sync.
            _siteConfig = siteConfig;
            OutOfSync = false;
        }

        /// <summary>
        /// Set log level to the driver.
        /// </summary>
        /// <param name="logLevel">Log LEvel to be used. Can be 'All','Debug','Information','Warning','Error','N`one'</param>
        public void SetLogLevel(LogLevel logLevel)
        {
            // not implemented
        }

        public void GatewayDisconnected(List<Client.Logic.Components.Gateway.Types.DisconnectedGateway> disconnectedSites)
        {
        }

        private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
        {
            Log.Debug("Notifying sites status change. " + sites.Statuses?.ToArrayString());
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

            // The status event above has already fired, even when Statuses is null. Only the error
            // reporting is skipped.
            if (sites.Statuses == null)
            {
                return;
            }
            // After the status event, each site in the Disconnected state is also reported as a
            // control-channel error. This repeats on every status update that still lists the site
            // as disconnected.
            foreach (var sitesStatus in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
            {
                OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
            }
        }

        private void NotifyOnControlChannelMessageReceived(string siteId, object message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        private void NotifyOnControlChannelErrorReceived(string siteId)
        {
            OnControlChannelErrorReceived?.Invoke(siteId);
        }

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            _proxyVpnDevice.SendToServer(contract);
        }
    }
}
