/*
 * JSON form of a gateway relay: the Gateway list, null when the field is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    public class GatewayConfigRelayContract
    {
        [JsonPropertyName("gateways")]
        public List<Gateway.Types.Gateway> Gateways { get; set; }
    }
}
