/*
 * Describes, for System.Text.Json, the body of a sign-in request. ProviderName, DeviceId, Hostname
 * and Platform carry no ignore condition, so they are written even when null. Each of the seven
 * credential members is dropped from the JSON when null. One contract shape therefore serves every
 * provider kind.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The body of an authentication request. The identity provider fills what its kind uses
    /// (IdentityProvider.CreateAuthenticationContract); null members are left out.
    /// </summary>
    public class LoginContract
    {
        [JsonPropertyName("providerName")]
        public string ProviderName { get; set; }

        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }

        [JsonPropertyName("platform")]
        public string Platform { get; set; }

        [JsonPropertyName("username")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Password { get; set; }

        [JsonPropertyName("samlResponse")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SamlResponse { get; set; }

        [JsonPropertyName("idToken")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string IdToken { get; set; }

        /// <summary>
        /// This is a nested object written with certificate, data and signature members. It is left
        /// out entirely when null.
        /// </summary>
        [JsonPropertyName("signedData")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SignedData SignedData { get; set; }

        [JsonPropertyName("onBoardingCookie")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string OnBoardingCookie { get; set; }

        /// <summary>
        /// This is a nested OnBoardingOtp. Its own members have no ignore condition, so once Otp is
        /// set, both otp and state are written even if null.
        /// </summary>
        [JsonPropertyName("otp")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public OnBoardingOtp Otp { get; set; }
    }
}
