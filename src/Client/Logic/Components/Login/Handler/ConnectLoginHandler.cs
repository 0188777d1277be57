using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// A login handler that signs in at the controller (ControllerLoginApi) with the session's LoginData.
    /// </summary>
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
    {
        private volatile bool _cancelled;

        protected ConnectLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings)
            : base(actionCenter)
        {
            ControllerLoginApi = controllerLoginApi;
            LoginData = loginData;
            AppSettings = appSettings;
        }

        protected IControllerLoginApi ControllerLoginApi { get; }
        protected AppSettings AppSettings { get; }
        protected LoginData LoginData { get; }

        /// <summary>
        /// The texts of this provider kind (external providers by default).
        /// </summary>
        protected virtual AuthenticationDisplayMessages AuthenticationMessages =>
            new(DisplayMessages.SamlFailed);

        /// <summary>
        /// The controller's current description of the identity provider; an unknown provider is an error.
        /// </summary>
        protected ProviderNameObject FetchProviderDetails()
        {
            var details = ControllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name);
            if (details == null)
            {
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return details;
        }

        /// <summary>
        /// Claims token, entitlement tokens and VPN certificate; throws ErrorMessageException (shown to the user)
        /// or OnBoardingOtpException (the controller wants an on-boarding OTP). Once cancelled it throws nothing.
        /// </summary>
        protected async Task LoginAsync()
        {
            try
            {
                await ControllerLoginApi.LoginAsync(LoginData, AuthenticationMessages);
            }
            catch (Exception) when (_cancelled)
            {
                // The sign-in was cancelled meanwhile: its failure goes with it (FinishIfCancelled).
            }
        }

        /// <summary>
        /// Cancel (cancelLogin) abandons the sign-in under way since the input was taken, as the external providers
        /// do: back to the login with no error. With none under way the page stays as it is.
        /// </summary>
        protected override void HandleCancel(T action)
        {
            if (!InputUnderWay)
            {
                RequestNewInput(action);
                return;
            }

            _cancelled = true;
            Finish(LoginState.Login);
        }

        /// <summary>
        /// True once cancelled, so that what the controller answered to the sign-in under way is dropped. After
        /// cancelLogin the pass ends back at the login too; an automatic sign-in that cancelAutoLogin stopped is left
        /// to the session.
        /// </summary>
        protected bool FinishIfCancelled(T action)
        {
            if (_cancelled)
            {
                Finish(LoginState.Login);
            }

            return _cancelled || AutoLoginOngoing && action is IAuthenticationsAction { AutoLoginOngoing: false };
        }

        protected IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return ControllerLoginApi.InitializeOnBoardingOtpSeed();
        }

        /// <summary>
        /// Goes on to the on-boarding OTP the controller asked for; a failed set-up is shown on the action.
        /// </summary>
        protected void StartOnBoardingOtp(T action, OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                Finish(LoginState.OnBoardingOtp);
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
                RequestNewInput(action);
            }
        }
    }
}
