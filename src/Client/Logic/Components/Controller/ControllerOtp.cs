using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The message shown when the controller rejects a second-factor answer.
    /// </summary>
    public static class ControllerOtp
    {
        /// <param name="isPush">The answer was a push approval.</param>
        /// <param name="isFido2">The answer was a FIDO2 assertion.</param>
        /// <param name="isInvalidInput">The controller rejected the input itself (on-boarding: the user may
        /// have missed the prompt); otherwise the check could not be made.</param>
        public static string GetOtpErrorMessage(bool isPush, bool isFido2, bool isInvalidInput)
        {
            if (!isInvalidInput)
            {
                return DisplayMessages.OtpCheckFailed;
            }

            if (isPush)
            {
                return DisplayMessages.OtpPushFailed;
            }

            return isFido2 ? DisplayMessages.OtpFido2Failed : DisplayMessages.OtpInvalid;
        }
    }
}
