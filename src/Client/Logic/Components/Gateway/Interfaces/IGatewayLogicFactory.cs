using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// Makes the GatewayLogic of each gateway of a site.
    /// </summary>
    public interface IGatewayLogicFactory
    {
        /// <summary>
        /// Null when the site or the gateway is not in the current entitlement tokens.
        /// </summary>
        IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);

        int GetNumberOfGateways(string siteId);
    }
}
