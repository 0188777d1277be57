/*
 * Runs an OIDC sign-in against the controller. When no tokens are held it fetches provider
 * details, hands token renewal to a provider handler made by the factory, and then logs in through
 * the base class with the tokens obtained. HandleInputAsync runs again on each processing pass.
 * The fields _providerHandler, _tryProviderLogin, _switchUser and _blockRetry carry state between
 * passes and decide what a pass does: retry the running handler, start a new renewal, or report a
 * failed provider login. The handler's callback, HandleHandlerInput, sets _tryProviderLogin and
 * requests processing. The next pass then tries to log in, and if that fails it takes the failure
 * branch. ValidateLoginAsync ends the handler through Finish once login succeeds or on-boarding
 * OTP is needed.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Types = Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// This handler is used to connect a user to the controller using an OIDC enabled IdP.
    /// </summary>
    public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        /// <summary>
        /// Holds the stored OIDC refresh tokens, keyed by provider name. DefaultActionData reads
        /// from it, and a user switch clears the entry.
        /// </summary>
        private readonly ISecureStorage _secureStorageApi;
        private readonly ProviderHandlerFactory _handlerFactory;
        private readonly OidcProvider _oidcProvider;

        /// <summary>
        /// The provider handler of the renewal that is running, or null when none is.
        /// CleanProviderHandler and CleanUp both release it.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set by the provider handler's callback. While it is true, a pass whose login fails
        /// reports the provider login as failed and clears the flag, and HandleCancel does nothing.
        /// </summary>
        private bool _tryProviderLogin;
        /// <summary>
        /// Keeps a user-switch request after action.SwitchUser has been reset, so later Retry and
        /// RenewToken calls still receive it.
        /// </summary>
        private bool _switchUser;
        /// <summary>
        /// True while RenewToken runs and for about one second after it returns. During that time a
        /// repeated submit cannot take the retry branch.
        /// </summary>
        private bool _blockRetry;

        public ConnectOidcLoginHandler(Ui.Interfaces.IActionCenter actionCenter,
            Controller.Interfaces.IControllerLoginApi controllerLoginApi, LoginData loginData,
            App.AppSettings appSettings, ISecureStorage secureStorageApi, ProviderHandlerFactory handlerFactory)
            : base(actionCenter, controllerLoginApi, loginData, appSettings)
        {
            _secureStorageApi = secureStorageApi;
            _handlerFactory = handlerFactory;
            // The cast throws InvalidCastException if the login data carries a provider that is
            // not an OidcProvider.
            _oidcProvider = (OidcProvider)loginData.IdentityProvider;
        }

        /// <summary>
        /// Switches the action into auto-login, authenticating mode. Every caller rethrows
        /// afterwards, so the IO failure leaves the auto-login pass.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Cancel only acts while a renewal is running and its callback has not fired yet.
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            try
            {
                // A null result leaves both Username and RefreshToken null below. If parsing
                // throws FormatException, the remaining assignments are skipped, Provider
                // included.
                OidcRefreshToken oidcRefreshToken = OidcRefreshToken.CreateFromJson(_secureStorageApi.FetchOidcRefreshToken(_oidcProvider.Name));

                action.Username = oidcRefreshToken?.Username;

                action.Provider = _oidcProvider.Name;

                _oidcProvider.RefreshToken = oidcRefreshToken?.RefreshToken;
            }
            catch (System.FormatException)
            {
                Log.Warn($"Stored RefreshToken not properly formatted.");
            }
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // OIDC auto-login is gated by the AutoSaml setting, the same one the SAML handler
            // uses.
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
                // Provider details are needed only to start a provider flow, so they are skipped
                // when tokens are already held.
                if (!_oidcProvider.HasTokens)
                {
                    Controller.Contracts.ProviderNameObject providerObj = FetchProviderDetails();
                    _oidcProvider.UpdateDetails(providerObj);
                }
            }
            catch (IOErrorMessageException e)
            {
                // Outside auto-login an IO error is only recorded and the pass continues, so
                // ValidateLoginAsync and the renewal still run.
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

            // Switching user drops the stored refresh token and the username, so the provider has
            // to authenticate from scratch.
            if (action.SwitchUser)
            {
                _oidcProvider.RefreshToken = null;
                action.Username = null;
                _secureStorageApi.RemoveOidcRefreshToken(_oidcProvider.Name);
                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // The user submitted again while a renewal is still running. The running handler is
            // retried instead of building a second one.
            if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action);
                try
                {
                    ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }
                return;
            }

            Log.Debug($"providerHandler is null: {_providerHandler == null}");

            // ValidateLoginAsync always runs first and may finish the handler. A new renewal
            // starts only if that fails, no callback is pending and no handler exists.
            if (!(await ValidateLoginAsync(action)) && !_tryProviderLogin && _providerHandler == null)
            {
                // A login error outside auto-login is shown to the user instead of launching the
                // provider flow.
                if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;
                _providerHandler = _handlerFactory.CreateProviderHandler(_oidcProvider);
                try
                {
                    _blockRetry = true;
                    // When RenewToken returns true, the handler is released and login is tried
                    // with the new tokens. A successful login returns without asking for input
                    // again.
                    if (_providerHandler.RenewToken(() => HandleHandlerInput(action), action.LiveAppInstance, _switchUser, AutoLoginOngoing))
                    {
                        _blockRetry = false;
                        CleanProviderHandler();
                        if (await ValidateLoginAsync(action))
                        {
                            return;
                        }
                        action.LoginInProgress = false;
                    }
                    // Releases the retry block after one second on the thread pool. This task is
                    // not awaited.
                    Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);
                    // With no refresh token there is no remembered user, so the username shown is
                    // cleared.
                    if (string.IsNullOrEmpty(_oidcProvider.RefreshToken))
                    {
                        action.Username = null;
                    }
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        HandleExceptionsThatCanBeRetried(action);
                        throw;
                    }
                    // Outside auto-login an IO failure resets the action the same way an
                    // ErrorMessageException does below.
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }
                // Reached after every outcome except a successful login, so the action is shown
                // again with any error it carries.
                RequestNewInput(action);
            }
            else if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                action.Username = null;
                _tryProviderLogin = false;
                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new Types.ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                _oidcProvider.DiscardToken();
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// The callback given to RenewToken. It drops the handler and completes the current pass
        /// with NeedsProcessing, so the caller runs HandleInputAsync again.
        /// </summary>
        private void HandleHandlerInput(ExternalLoginAction action)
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

        /// <summary>
        /// Returns true only after calling Finish, either for LoggingIn or for OnBoardingOtp. Every
        /// recorded failure returns false, except an IO error during auto-login, which is rethrown.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            if (_oidcProvider.HasTokens)
            {
                try
                {
                    await LoginAsync();
                    Finish(LoginState.LoggingIn);
                    return true;
                }
                catch (OnBoardingOtpException e)
                {
                    LoginData.OnBoardingOtpMessage = e.OtpMessage;
                    try
                    {
                        // The controller returned a username the ID token lacked. It is copied
                        // onto the provider and login is attempted again.
                        if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_oidcProvider.Username))
                        {
                            Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                            _oidcProvider.Username = e.Username;
                            return await ValidateLoginAsync(action);
                        }

                        // If creating the on-boarding seed fails, the error is recorded and the
                        // method falls through to return false.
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
                }
            }
            else
            {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
            }

            return false;
        }
    }
}
