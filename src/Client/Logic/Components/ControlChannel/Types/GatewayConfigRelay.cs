using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateways of its site as a gateway relays them.
    /// </summary>
    public class GatewayConfigRelay
    {
        public GatewayConfigRelay(List<Gateway.Types.Gateway> gateways)
        {
            Gateways = gateways;
        }

        public List<Gateway.Types.Gateway> Gateways { get; }
    }
}
