using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Everything a VPN driver needs to deploy the session's sites. Immutable: a change makes a new SiteConfig, so
    /// drivers compare it by reference.
    /// </summary>
    public class SiteConfig
    {
        public SiteConfig(List<Site> sites,
                          string clientCertificateP12,
                          string caCert,
                          List<string> dnsServers,
                          List<string> searchDomains,
                          string proxyAutoConfigUrl,
                          bool proxyAutoConfigPersist)
        {
            Sites = sites;
            ClientCertificateP12 = clientCertificateP12;
            CaCert = caCert;
            DnsServers = dnsServers;
            SearchDomains = searchDomains;
            ProxyAutoConfigUrl = proxyAutoConfigUrl;
            ProxyAutoConfigPersist = proxyAutoConfigPersist;
        }

        [JsonPropertyName("sites")]
        public List<Site> Sites { get; }

        /// <summary>
        /// The VPN client certificate with its private key: base64 PKCS#12 without password.
        /// </summary>
        [JsonPropertyName("client-certificate-p12")]
        public string ClientCertificateP12 { get; }

        /// <summary>
        /// The controller CA (PEM) the gateways' certificates must chain to.
        /// </summary>
        [JsonPropertyName("ca-cert")]
        public string CaCert { get; }

        [JsonPropertyName("dns-servers")]
        public List<string> DnsServers { get; }

        [JsonPropertyName("search-domains")]
        public List<string> SearchDomains { get; }

        [JsonPropertyName("proxy-auto-config-url")]
        public string ProxyAutoConfigUrl { get; }

        [JsonPropertyName("proxy-auto-config-persist")]
        public bool ProxyAutoConfigPersist { get; }

        /// <summary>
        /// Names only: the certificate and key stay out of logs.
        /// </summary>
        public override string ToString()
        {
            return $"SiteConfig [{string.Join(", ", Sites.ConvertAll(site => site.Name))}]";
        }
    }
}
