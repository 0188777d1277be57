using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn
{
    /// <summary>
    /// Converts between the session's site model and the proxy device's deployment and status reports.
    /// </summary>
    public static class SiteConfigToDeploy
    {
        private const int DefaultGatewayPort = 443;

        public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
        {
            return new VpnDeployment
            {
                Sites = siteConfig.Sites.Select(site => new VpnSite
                {
                    Name = site.Name,
                    Ip4 = site.AllocatedIpv4,
                    Ip6 = site.AllocatedIpv6,
                    Routes = site.AllowedRoutes ?? new List<string>(),
                    ExcludedRoutes = site.ExcludedRoutes ?? new List<string>(),
                    Gateways = site.Gateways.Select(ToVpnGateway).ToList(),
                    SpaConfigWithMode = site.SpaConfigWithMode,
                    EntitlementBasedRouting = site.EntitlementBasedRouting
                }).ToList(),
                DnsServers = siteConfig.DnsServers ?? new List<string>(),
                SearchDomains = siteConfig.SearchDomains ?? new List<string>(),
                ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
                ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigPersist
            };
        }

        /// <summary>
        /// One entry for the site: Down is "disconnected" without a gateway, Connected (tunnel open) is
        /// "connecting" and Up (gateway ready) is "connected".
        /// </summary>
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
        {
            var down = status == VpnSiteStatus.Down;
            return new Dictionary<string, SiteStatus>
            {
                [site] = new SiteStatus
                {
                    Status = status switch
                    {
                        VpnSiteStatus.Up => SiteStatus.Connected,
                        VpnSiteStatus.Connected => SiteStatus.Connecting,
                        _ => SiteStatus.Disconnected
                    },
                    GatewayId = down ? null : gatewayId,
                    Host = down ? null : gatewayHost,
                    Ip = down ? null : gatewayIp,
                    VpnErrorCode = vpnErrorCode
                }
            };
        }

        /// <summary>
        /// The gateway address is "host:port" ("[v6]:port" for IPv6) or a bare host on the default port.
        /// </summary>
        private static VpnGateway ToVpnGateway(Gateway gateway)
        {
            var host = gateway.Address ?? "";
            var port = DefaultGatewayPort;
            var colon = host.LastIndexOf(':');
            // A bare IPv6 address has several colons and no brackets: it carries no port.
            if (colon > 0 && (host.StartsWith('[') || host.IndexOf(':') == colon) && int.TryParse(host[(colon + 1)..], out var parsed))
            {
                port = parsed;
                host = host[..colon];
            }

            return new VpnGateway
            {
                Id = gateway.Id,
                Hostname = host.Trim('[', ']'),
                Port = port,
                Protocol = gateway.Protocol ?? "tls",
                Weight = gateway.Weight
            };
        }
    }
}
