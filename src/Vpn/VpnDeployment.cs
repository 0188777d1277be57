/*
 * Deployment payload with fixed PascalCase JSON names that override Serializer's camelCase policy.
 * Equality and hashing compare the full Serializer output, so list order and every serialized site
 * and gateway field count, while the gateway health fields marked JsonIgnore do not.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// What the proxy device deploys. Two deployments are equal when their JSON is equal.
    /// </summary>
    public class VpnDeployment
    {
        [JsonPropertyName("Sites")]
        public List<VpnSite> Sites { get; set; } = new();

        [JsonPropertyName("DnsServers")]
        public List<string> DnsServers { get; set; } = new();

        [JsonPropertyName("SearchDomains")]
        public List<string> SearchDomains { get; set; } = new();

        [JsonPropertyName("ProxyAutoConfigUrl")]
        public string ProxyAutoConfigUrl { get; set; }

        [JsonPropertyName("ProxyAutoConfigUrlPersist")]
        public bool ProxyAutoConfigUrlPersist { get; set; }

        public override bool Equals(object obj)
        {
            // Both objects are serialized on each comparison, so the cost grows with the number of
            // sites and routes.
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode()
        {
            return Serializer.ToJson(this).GetHashCode();
        }
    }
}
