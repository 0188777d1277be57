/*
 * Adapts the driver service, reached over a text stream through VpnDriverCommunication, to
 * IVpnDriver and to the control-channel interface. The constructor subscribes to the
 * communication's events and raises them again, turning connection status into Connected and site
 * disconnects into control-channel errors. Connect marks the driver out of sync until
 * SynchronizeSiteConfig deploys a config on a live connection. A lost connection forgets the
 * deployed config, so the next connection deploys again. Close undeploys first when still
 * connected, then closes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Base.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The VPN driver that a separate driver service provides, reached through VpnDriverCommunication. It also
    /// carries the gateway control channels (send-to).
    /// </summary>
    public class ServiceVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication
    {
        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ConnectionChangedDelegate OnConnectionChanged;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        private readonly VpnDriverCommunication _communication;
        private SiteConfig _siteConfig;

        public ServiceVpnDriver(ITextCommunicationFactory communicationFactory)
        {
            _communication = new VpnDriverCommunication(communicationFactory);
            _communication.OnStatusChanged += HandleStatusChanged;
            // These forwarding lambdas read the event when it is raised, so handlers added to this
            // driver after construction still receive the messages.
            _communication.OnError += (code, message) => OnError?.Invoke(code, message);
            _communication.OnSiteStatusChanged += HandleSiteStatusChanged;
            _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
            _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
            _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        public string DriverName => "VPN Driver Service";

        public bool Connected { get; private set; }

        public bool OutOfSync { get; private set; }

        /// <summary>
        /// Throws IOException when the service cannot be reached.
        /// </summary>
        public void Connect()
        {
            // Set before connecting so the driver reports out of sync until SynchronizeSiteConfig
            // deploys; a later disconnected status clears it again.
            OutOfSync = true;
            _communication.Connect();
        }

        /// <summary>
        /// Undeploys and drops the connection. Does not throw.
        /// </summary>
        public void Close()
        {
            if (Connected)
            {
                try
                {
                    // Undeploy is only tried over a live connection; an IOException is logged and
                    // the close still goes ahead.
                    _communication.UnDeploy();
                }
                catch (IOException e)
                {
                    Log.Debug($"Undeploy failed: {e.Message}");
                }
            }

            _communication.Close();
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.SetLogLevel(logLevel);
        }

        /// <summary>
        /// Deploys a config that is not the one last deployed on this connection.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // Nothing is deployed while disconnected, and a config equal by == to the last
            // deployed one is skipped, so repeated calls cost nothing.
            if (!Connected || _siteConfig == siteConfig)
            {
                return;
            }

            Log.Debug($"Site Config received to deploy '{siteConfig}'");
            _communication.Deploy(siteConfig);
            // Recorded only after Deploy returns, so a Deploy that throws leaves the previous
            // config and OutOfSync as they were.
            _siteConfig = siteConfig;
            OutOfSync = false;
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            // Each disconnected gateway is reported to the service in its own call; an empty list
            // sends nothing.
            foreach (var gateway in disconnectedSites)
            {
                _communication.Disconnect(gateway);
            }
        }

        public void LogExtraInfo()
        {
            _communication.LogExtraInfo();
        }

        /// <summary>
        /// A message that cannot be sent breaks that site's control channel.
        /// </summary>
        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            try
            {
                _communication.SendToMessage(contract);
            }
            catch (IOException e)
            {
                Log.Debug($"Control message to '{contract.SiteId}' not sent: {e.Message}");
                // The send failure is reported as a control-channel error for that site id, the
                // same event the service raises for send-to-error.
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        private void HandleStatusChanged(VpnDriverCommunicationStatus status)
        {
            var connected = status == VpnDriverCommunicationStatus.Connected;
            if (!connected)
            {
                // The next connection starts without a deployment.
                _siteConfig = null;
                OutOfSync = false;
            }

            // Connected is updated before OnConnectionChanged fires, so handlers that read it see
            // the new state.
            Connected = connected;
            OnConnectionChanged?.Invoke(connected);
        }

        /// <summary>
        /// As with the proxy driver, a site reported disconnected also breaks its control channel.
        /// </summary>
        private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
            // Subscribers see the status first; then each site whose state is Disconnected gets
            // its own control-channel error, keyed by the site id.
            foreach (var site in sites.Statuses.Where(status => status.Value.SiteState == SiteState.Disconnected))
            {
                OnControlChannelErrorReceived?.Invoke(site.Key);
            }
        }
    }
}
