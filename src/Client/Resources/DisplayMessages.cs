/*
 * Fixed English texts for errors and notices shown to the user. Each is a static property
 * returning a string literal that does not change with the UI culture.
 */
namespace Shared.Client.Resources
{
    /// <summary>
    /// The texts the client shows the user (error messages in the UI model). English only.
    /// </summary>
    public static class DisplayMessages
    {
        /// <summary>
        /// Points at a version mismatch between client and controller, not at a failed connection
        /// (see ControllerConnectionError).
        /// </summary>
        public static string ApiIncompatibleError => "The controller does not support this version of the client.";
        public static string CertificateFailed => "Sign-in with the certificate failed.";
        public static string ControllerConnectionError => "Could not connect to the controller.";
        public static string InternalError => "An internal error occurred. Please try again.";
        /// <summary>
        /// Blames the controller's certificate; CertificateFailed covers a failed sign-in with a
        /// certificate.
        /// </summary>
        public static string InvalidCertificateError => "The controller's certificate is not valid for this profile.";
        /// <summary>
        /// Asks the user to sign in again, unlike InvalidPassword, which points at the entered user
        /// name or password.
        /// </summary>
        public static string InvalidClaimsToken => "Your session is no longer valid. Please sign in again.";
        public static string InvalidIdentityProvider => "The identity provider of this profile does not exist on the controller.";
        public static string InactivitySignOut => "You have been signed out after a period of inactivity.";
        public static string InvalidPassword => "The user name or password is incorrect.";
        public static string InvalidProfileUrl => "The profile link is not valid.";
        /// <summary>
        /// Names the remedy itself: contacting the administrator.
        /// </summary>
        public static string LicenseError => "The controller has no free user licence. Please contact your administrator.";
        public static string LoginFailed => "Sign-in failed.";
        public static string NoEntitlementToken => "You are not entitled to any site.";
        /// <summary>
        /// The four OTP texts tell apart a failed check, a failed security key, a wrong code and a
        /// rejected or unanswered push; each asks for a retry.
        /// </summary>
        public static string OtpCheckFailed => "The one-time password could not be verified. Please try again.";
        public static string OtpFido2Failed => "The security key could not be verified. Please try again.";
        public static string OtpInvalid => "The one-time password is invalid. Please try again.";
        public static string OtpPushFailed => "The push notification was rejected or not answered in time. Please try again.";
        public static string NotAController => "The address does not belong to a controller.";
        public static string OnBoardingFailedError => "On-boarding failed.";
        /// <summary>
        /// Gives only advice and no cause.
        /// </summary>
        public static string PleaseContactYourAdministrator => "Please contact your administrator.";
        public static string ProcessFailedToStart => "A process could not be started.";
        public static string SamlFailed => "Sign-in through the identity provider failed.";
        public static string UnknownProfile => "The profile does not exist.";
    }
}
