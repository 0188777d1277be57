using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// On-boarding with an OTP failed because the first sign-in step has expired: the user must
    /// sign in again.
    /// </summary>
    public class OnBoardingLoginException : Exception
    {
        public OnBoardingLoginException()
            : base("The initial authentication has expired.")
        {
        }
    }
}
