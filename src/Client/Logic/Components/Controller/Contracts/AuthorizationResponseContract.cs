/*
 * Carries the controller's authorization data: entitlement tokens, a claims token, site
 * entitlements, ringfence rules, proxy auto-config, the trusted-network DNS suffix, client and
 * profile settings, a help URL and a message of the day. Its lists default to empty, and other
 * reference fields default to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The answer to GET /authorization/; TokenParser.ParseAuthorizationData reads it.
    /// </summary>
    public class AuthorizationResponseContract
    {
        [JsonPropertyName("entitlementTokens")]
        public List<string> EntitlementTokens { get; set; } = new();

        [JsonPropertyName("claimsToken")]
        public string ClaimsToken { get; set; }

        [JsonPropertyName("siteEntitlements")]
        public List<SiteEntitlement> SiteEntitlements { get; set; } = new();

        /// <summary>
        /// Items are typed as object, so System.Text.Json yields JsonElement values that the reader
        /// must interpret.
        /// </summary>
        [JsonPropertyName("ringfenceRules")]
        public List<object> RingfenceRules { get; set; } = new();

        [JsonPropertyName("proxyAutoConfigUrl")]
        public string ProxyAutoConfigUrl { get; set; }

        [JsonPropertyName("proxyAutoConfigPersist")]
        public bool ProxyAutoConfigPersist { get; set; }

        [JsonPropertyName("trustedNetworkCheckDnsSuffix")]
        public string TrustedNetworkCheckDnsSuffix { get; set; }

        /// <summary>
        /// Null when the response carries no settings block.
        /// </summary>
        [JsonPropertyName("clientSettings")]
        public ClientSettingsContract ClientSettings { get; set; }

        [JsonPropertyName("profileSettings")]
        public ProfileSettingsContract ProfileSettings { get; set; }

        [JsonPropertyName("helpUrl")]
        public string HelpUrl { get; set; }

        [JsonPropertyName("messageOfTheDay")]
        public string MessageOfTheDay { get; set; }
    }
}
