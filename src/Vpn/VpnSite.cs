/*
 * One site entry of the deployment JSON, with explicit PascalCase names that override Serializer's
 * camelCase policy.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// One site of a deployment: the data VpnProxySite copies in its constructor, with its JSON names.
    /// </summary>
    public class VpnSite
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        /// <summary>
        /// WhenWritingDefault leaves a null address out of the JSON, and so also out of
        /// VpnDeployment's JSON-based equality.
        /// </summary>
        [JsonPropertyName("Ip4")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }

        [JsonPropertyName("Ip6")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; } = new();

        /// <summary>
        /// Only the gateways' serialized fields go into the JSON; their health fields are
        /// JsonIgnore.
        /// </summary>
        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; } = new();

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; } = new();

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
    }
}
