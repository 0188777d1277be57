/*
 * Builds a Site from an entitlement token's site and token info. Each gateway and connection
 * broker entry becomes a client-side object, and the SPA configuration is passed through
 * unchanged.
 */
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        var siteName = entitlementToken.SiteInfo.Name;
        // Missing route lists become empty lists, so Site gets lists rather than null.
        var allowedRoutes = entitlementToken.SiteInfo.Routes ?? [];
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? [];
        var allocatedAddressV4 = entitlementToken.TokenInfo.AllocatedIpv4;
        var allocatedAddressV6 = entitlementToken.TokenInfo.AllocatedIpv6;

        var gateways = entitlementToken.SiteInfo.Gateways
            .Select(gatewayInfo => new Gateway(
                gatewayInfo.Name,
                gatewayInfo.Host,
                gatewayInfo.VpnProtocol.ToString().ToLower(),
                gatewayInfo.Weight)).ToList();

        var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers
            .Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();

        return new Site(
            siteName,
            allocatedAddressV4,
            allocatedAddressV6,
            gateways,
            connectionBrokers,
            entitlementToken.SiteInfo.EntitlementBasedRouting,
            allowedRoutes,
            excludedRoutes,
            spaConfigWithMode);
    }
}
