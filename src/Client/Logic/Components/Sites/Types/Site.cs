/*
 * Holds one site's deployment data in read-only properties that only the constructor sets. The
 * constructor stores each argument as given, with no checks or copies. A null list therefore stays
 * null, and a caller that later changes a list it passed in also changes the Site. Each
 * JsonPropertyName attribute sets the hyphenated key that System.Text.Json uses for that property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// One entitled site as the VPN driver deploys it (built by SiteParser from the site's entitlement token).
    /// </summary>
    public class Site
    {
        public Site(string name,
                    string allocatedIpv4,
                    string allocatedIpv6,
                    List<Gateway.Types.Gateway> gateways,
                    List<ConnectionBroker> connectionBrokers,
                    bool entitlementBasedRouting,
                    List<string> allowedRoutes,
                    List<string> excludedRoutes,
                    SpaConfigWithMode spaConfigWithMode)
        {
            Name = name;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            Gateways = gateways;
            ConnectionBrokers = connectionBrokers;
            EntitlementBasedRouting = entitlementBasedRouting;
            AllowedRoutes = allowedRoutes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        [JsonPropertyName("name")]
        public string Name { get; }

        /// <summary>
        /// The address text is kept exactly as passed, and nothing here checks its format.
        /// </summary>
        [JsonPropertyName("allocated-ipv4")]
        public string AllocatedIpv4 { get; }

        [JsonPropertyName("allocated-ipv6")]
        public string AllocatedIpv6 { get; }

        [JsonPropertyName("gateways")]
        public List<Gateway.Types.Gateway> Gateways { get; }

        [JsonPropertyName("connection-brokers")]
        public List<ConnectionBroker> ConnectionBrokers { get; }

        /// <summary>
        /// This flag is stored next to AllowedRoutes and ExcludedRoutes, but this class never
        /// combines or checks them against each other.
        /// </summary>
        [JsonPropertyName("entitlement-based-routing")]
        public bool EntitlementBasedRouting { get; }

        [JsonPropertyName("allowed-routes")]
        public List<string> AllowedRoutes { get; }

        [JsonPropertyName("excluded-routes")]
        public List<string> ExcludedRoutes { get; }

        /// <summary>
        /// The property is named after its type but serialized under the short key "spa".
        /// </summary>
        [JsonPropertyName("spa")]
        public SpaConfigWithMode SpaConfigWithMode { get; }
    }
}
