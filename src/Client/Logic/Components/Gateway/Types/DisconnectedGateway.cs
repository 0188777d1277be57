/*
 * JSON payload naming a gateway and its optional site through read-only fields; the constructor
 * always sets the config id to the same fixed literal.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        [JsonPropertyName("id")]
        public readonly string ConfigId;

        [JsonPropertyName("site-id")]
        public readonly string? SiteId;

        [JsonPropertyName("gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string? siteId, string gatewayId)
        {
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
