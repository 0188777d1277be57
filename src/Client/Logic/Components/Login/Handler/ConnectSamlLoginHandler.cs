/*
 * Runs a SAML 2.0 sign-in against the controller. It mirrors the OIDC handler with a simpler
 * state. When no token is held it fetches the redirect URL, then lets a provider handler obtain a
 * token. Each processing pass first retries a running handler; otherwise it tries to log in,
 * starts a renewal on failure, or reports a failed provider login. _providerHandler and
 * _tryProviderLogin carry that state between passes. The handler's callback sets _tryProviderLogin
 * and requests processing. ValidateLoginAsync ends the handler through Finish on success or when
 * on-boarding OTP is required.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Types = Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// This handler is used to connect a user to the controller using an SAML 2.0 enabled IdP.
    /// </summary>
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _handlerFactory;
        private readonly SamlProvider _samlProvider;

        /// <summary>
        /// The provider handler of the renewal that is running, or null when none is.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set by the handler's callback. If the next pass's login fails, that failure is reported
        /// as a provider login failure and the flag is cleared.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(Ui.Interfaces.IActionCenter actionCenter,
            Controller.Interfaces.IControllerLoginApi controllerLoginApi, LoginData loginData,
            App.AppSettings appSettings, ProviderHandlerFactory handlerFactory)
            : base(actionCenter, controllerLoginApi, loginData, appSettings)
        {
            _handlerFactory = handlerFactory;
            // Throws InvalidCastException if the login data carries a provider that is not a
            // SamlProvider.
            _samlProvider = (SamlProvider)loginData.IdentityProvider;
        }

        /// <summary>
        /// Switches the action into auto-login, authenticating mode before the caller rethrows the
        /// IO failure.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Ignored unless a renewal is running and its callback has not fired.
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            action.Provider = _samlProvider.Name;
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Auto-login needs both the caller's permission and the AutoSaml setting.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
            // Nothing to remove here....
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            try
            {
                // The redirect URL is needed only when no SAML token is held yet.
                if (string.IsNullOrEmpty(_samlProvider.Token))
                {
                    Controller.Contracts.ProviderNameObject providerObj = FetchProviderDetails();
                    _samlProvider.RedirectUrl = providerObj.RedirectUrl;
                }
            }
            catch (IOErrorMessageException e)
            {
                // Outside auto-login an IO error is only recorded and the pass continues.
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
                return;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new Types.ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
                return;
            }

            // Input arrived while a renewal is running, so the running handler is retried with the
            // current provider instead of starting a new one.
            if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action);
                try
                {
                    ((SamlHandler)_providerHandler).Retry(_samlProvider, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }
                return;
            }

            // Because the null check comes first, no login is attempted while a handler exists.
            // Otherwise a failed login with no pending callback starts a renewal.
            if (_providerHandler == null && !(await ValidateLoginAsync(action)) && !_tryProviderLogin)
            {
                // Unlike OIDC, any recorded login error stops here, even during auto-login, and
                // the action is shown again.
                if (action.ErrorMessage.HasError())
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;
                _providerHandler = _handlerFactory.CreateProviderHandler(_samlProvider);
                try
                {
                    // The return value is ignored. The token comes back later through the
                    // callback, which triggers another pass.
                    _providerHandler.RenewToken(() => HandleSamlHandlerInput(action), action.LiveAppInstance, false, AutoLoginOngoing);
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn($"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        // Same effect as HandleExceptionsThatCanBeRetried. The exception is
                        // rethrown so auto-login ends.
                        action.AutoLoginOngoing = true;
                        RequestNewInput(action, true);
                        throw;
                    }
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                // Shows the action again whether the renewal started or failed.
                RequestNewInput(action);
            }
            else if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                _tryProviderLogin = false;
                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new Types.ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                _samlProvider.DiscardToken();
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Always attempts a login, even without a token, unlike OIDC. Returns true only after
        /// Finish has been called.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            try
            {
                await LoginAsync();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                // Ignore here.
            }
            catch (OnBoardingOtpException e)
            {
                LoginData.OnBoardingOtpMessage = e.OtpMessage;

                try
                {
                    // Uses the username supplied by the controller when the SAML token had none,
                    // then retries the login.
                    if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_samlProvider.Username))
                    {
                        Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _samlProvider.Username = e.Username;
                        return await ValidateLoginAsync(action);
                    }

                    // A failure while creating the on-boarding seed is recorded, and the method
                    // returns false.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                }
                catch (ErrorMessageException ex)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                }
            }
            catch (IOErrorMessageException e)
            {
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = e.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw;
                }

                action.ErrorMessage = e.ErrorMessage;
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
            }

            return false;
        }

        /// <summary>
        /// The callback given to RenewToken. It releases the handler and completes the pass with
        /// NeedsProcessing so HandleInputAsync runs again.
        /// </summary>
        private void HandleSamlHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }
    }
}
