using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// One sign-in of a session: the provider and controller it uses, the on-boarding OTP the controller asked
    /// for, and what the sign-in brought for the user afterwards (Consumables: password warning, message of the
    /// day; the session hands them to UserActionLifeCycleLogic.ConsumeAsync once signed in).
    /// </summary>
    public class LoginData
    {
        public LoginData(IdentityProvider identityProvider, ControllerUrl controllerUrl)
        {
            IdentityProvider = identityProvider;
            ControllerUrl = controllerUrl;
        }

        public IdentityProvider IdentityProvider { get; }
        public ControllerUrl ControllerUrl { get; }
        public IOtpSeed OnBoardingOtpSeed { get; set; }
        public string OnBoardingOtpMessage { get; set; }
        public List<IConsumable> Consumables { get; } = new();

        /// <summary>
        /// The controller's keep-me-signed-in setting (null: not set by the controller).
        /// </summary>
        public bool? ForceKeepMeSignedIn { get; set; }
    }
}
