using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// A site's tunnel as the driver reports it. Status is "disconnected", "connecting" (tunnel open) or
    /// "connected" (the gateway is ready); GatewayId names the gateway the tunnel goes to.
    /// </summary>
    public class SiteStatus
    {
        public const string Disconnected = "disconnected";
        public const string Connecting = "connecting";
        public const string Connected = "connected";

        [JsonPropertyName("status")]
        public string Status { get; set; } = Disconnected;

        [JsonPropertyName("gw-id")]
        public string GatewayId { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("ip")]
        public string Ip { get; set; }

        [JsonPropertyName("vpn-error-code")]
        public VpnErrorCode VpnErrorCode { get; set; }

        [JsonIgnore]
        public SiteState SiteState => Status switch
        {
            Connected => SiteState.Connected,
            Connecting => SiteState.Connecting,
            _ => SiteState.Disconnected
        };

        public override string ToString()
        {
            return $"{Status} via '{GatewayId}' ({Host} {Ip}) {VpnErrorCode}";
        }
    }
}
