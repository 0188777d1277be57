using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// A 412 body: on-boarding this device needs an OTP (OtpRequired) or has failed.
    /// </summary>
    public class OnBoardingRestErrorContract : RestErrorContract
    {
        [JsonPropertyName("otpRequired")]
        public bool OtpRequired { get; set; }

        [JsonPropertyName("otpMessage")]
        public string OtpMessage { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }
    }
}
