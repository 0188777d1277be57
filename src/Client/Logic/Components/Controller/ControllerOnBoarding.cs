using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Names the on-boarding cookie a controller gives a user on a device. The key starts with a
    /// prefix bound to the controller's CA, so a CA rollover can move the cookies to the next CA.
    /// </summary>
    public static class ControllerOnBoarding
    {
        /// <summary>
        /// Null when the provider does not (yet) name its user.
        /// </summary>
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider,
            DeviceInfo deviceInfo)
        {
            var username = provider switch
            {
                CredentialProvider credentialProvider => credentialProvider.Credentials?.Username,
                SamlProvider samlProvider => samlProvider.Username,
                OidcProvider oidcProvider => oidcProvider.Username,
                _ => null
            };
            return DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo);
        }

        /// <summary>
        /// "onboarding:&lt;CA fingerprint&gt;:&lt;user&gt;:&lt;device id&gt;"; null without a user or a CA.
        /// </summary>
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username,
            DeviceInfo deviceInfo)
        {
            var prefix = GetOnBoardingPrefix(caCertificate);
            if (string.IsNullOrEmpty(username) || prefix == null)
            {
                return null;
            }

            return $"{prefix}{username.ToLowerInvariant()}:{deviceInfo?.DeviceId}";
        }

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            return string.IsNullOrEmpty(caCertificate)
                ? null
                : $"onboarding:{caCertificate.GetSha256ThumbprintLower()}:";
        }
    }
}
