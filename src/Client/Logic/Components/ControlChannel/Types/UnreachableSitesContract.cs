/*
 * Parameters of an unreachable-sites report: the site names plus the API version that
 * IGatewayContract requires.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class UnreachableSitesContract : IGatewayContract
    {
        [JsonPropertyName("sites")]
        public IEnumerable<string> Sites { get; set; }

        [JsonPropertyName("version")]
        public int Version { get; set; }
    }
}
