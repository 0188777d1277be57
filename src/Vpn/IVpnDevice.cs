/*
 * Contract for a tunnel device. Callers connect, deploy sites from JSON with certificate material,
 * exchange control messages, set site status and add or remove per-site routes. Three events
 * report site status changes and control-channel messages and errors back to them.
 */
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Vpn
{
    /// <summary>
    /// A tunnel device that deploys sites and carries their gateway control messages.
    /// </summary>
    public interface IVpnDevice
    {
        event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        string Ip4 { get; }
        string Ip6 { get; }
        bool IsRedeploying { get; }

        void Connect();
        bool WritePacket(byte[] pkt, int len);
        /// <summary>
        /// These arguments match SiteConfigToDeploy.ConvertToSiteStatus, which turns them into a
        /// one-site status entry.
        /// </summary>
        void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode);
        void Deploy(string deploymentJson, string p12, string ca);
        void SendToServer(VpnDriverControlChannelMessageContract contract);
        void SendTo(string site, string msg);
        void Restart();
        void Logout(bool undeploy = true);
        void AddSiteRoute(long siteId, string routeIp4);
        void AddSiteExcludedRoute(long siteId, string routeIp4);
        void RemoveSiteRoute(long siteId, string routeIp4);
        void RemoveSiteExcludedRoute(long siteId, string routeIp4);
    }
}
