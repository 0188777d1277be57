using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// One control-channel message (a JSON-RPC message) to a site's gateway.
    /// </summary>
    public class VpnDriverControlChannelMessageContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("site-id")]
        public string SiteId { get; set; }

        [JsonPropertyName("message")]
        public JsonDocument Message { get; set; }
    }
}
