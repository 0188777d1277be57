using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// On-boarding needs a one-time password: the sign-in continues with the OTP step.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public OnBoardingOtpException() : base("On-boarding requires a one-time password.")
        {
        }

        public string OtpMessage { get; set; }
        public string Username { get; set; }
    }
}
