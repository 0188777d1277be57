/*
 * JSON body of an authentication response. Lists start empty, so a response that omits them yields
 * empty collections rather than null. Strings and the password warning stay null when absent,
 * while bools and the integer read false and 0.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthenticationResponseContract
    {
        [JsonPropertyName("claimsToken")]
        public string ClaimsToken { get; set; }

        /// <summary>
        /// An explicit JSON null still replaces the empty default with null.
        /// </summary>
        [JsonPropertyName("onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();

        [JsonPropertyName("deviceScriptChecksums")]
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();

        [JsonPropertyName("verifiedDnsNamesJwts")]
        public List<string> VerifiedDnsNamesJwts { get; set; } = new();

        [JsonPropertyName("onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        [JsonPropertyName("dnsServers")]
        public List<string> DnsServers { get; set; } = new();

        [JsonPropertyName("dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; } = new();

        [JsonPropertyName("blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }

        [JsonPropertyName("enforceWindowsNetworkProfileAsDomain")]
        public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

        [JsonPropertyName("passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }

        /// <summary>
        /// 0 when the field is absent.
        /// </summary>
        [JsonPropertyName("inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }

        /// <summary>
        /// Independent of the minutes field: a timeout value can arrive while this flag is false.
        /// </summary>
        [JsonPropertyName("networkInactivityTimeoutEnabled")]
        public bool NetworkInactivityTimeoutEnabled { get; set; }
    }
}
