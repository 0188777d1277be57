using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// An identity provider as the controller describes it. Type is "Credentials", "Saml", "Oidc"
    /// or "Certificate"; RedirectUrl is the sign-in page of an external provider.
    /// </summary>
    public class ProviderNameObject
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("redirectUrl")]
        public string RedirectUrl { get; set; }

        /// <summary>
        /// OIDC: the provider's token endpoint, the client id and the scope (may be null).
        /// </summary>
        [JsonPropertyName("tokenUrl")]
        public string TokenUrl { get; set; }

        [JsonPropertyName("clientId")]
        public string ClientId { get; set; }

        [JsonPropertyName("scope")]
        public string Scope { get; set; }
    }
}
