/*
 * Signs in with a typed user name and password, or with the credentials kept in secure storage
 * under the profile id, through the base class's LoginAsync. DefaultActionData fills in the action
 * from storage or from the provider's last credentials. HandleInputAsync picks the credentials and
 * sets them on the credential provider, which is the same object as LoginData.IdentityProvider. It
 * then maps the outcome of LoginAsync to a new input request, the on-boarding OTP step, or a
 * finished sign-in. After an accepted first step, the stored credentials are kept or removed, and
 * rejected stored credentials are forgotten.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Sign-in with user name and password, or with the credentials stored for the profile (remember me).
    /// </summary>
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly string _profileId;
        private readonly CredentialProvider _credentialProvider;

        public ConnectCredentialsLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings, ISecureStorage secureStorage, string profileId)
            : base(actionCenter, controllerLoginApi, loginData, appSettings)
        {
            _secureStorage = secureStorage;
            _profileId = profileId;
            // The cast throws InvalidCastException when the session's identity provider is not a
            // CredentialProvider.
            _credentialProvider = (CredentialProvider)loginData.IdentityProvider;
        }

        protected override AuthenticationDisplayMessages AuthenticationMessages =>
            new(DisplayMessages.InvalidPassword);

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && _secureStorage.HasCredentials(_profileId);
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            var stored = _secureStorage.FetchCredentials(_profileId);
            // A null or empty stored entry counts as none, so the form falls back to typed input.
            var hasStored = stored != null && !stored.IsNullOrEmpty();
            // `??` binds tighter than `?:`. The stored user name wins; otherwise the provider's
            // current user name; otherwise whatever the action already held.
            action.Username = hasStored ? stored.Username : _credentialProvider.Credentials?.Username ?? action.Username;
            // The password is never filled in. With stored credentials it is fetched again in
            // HandleInputAsync instead.
            action.Password = null;
            action.UseStoredCredentials = hasStored;
            // Remember me starts ticked when credentials are stored or the app setting keeps
            // credentials.
            action.RememberMe = hasStored || AppSettings.KeepCredentials;
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
            // Only the base error is shown for this action.
        }

        protected override async Task HandleInputAsync(CredentialsLoginAction action)
        {
            // A cancel that came before this input was taken ends the pass here.
            if (FinishIfCancelled(action))
            {
                return;
            }

            var credentials = action.UseStoredCredentials
                ? _secureStorage.FetchCredentials(_profileId)
                : new Credentials(action.Username, action.Password);
            // The typed password is cleared from the action at once, so it is gone on every path
            // below.
            action.Password = null;
            // Empty typed input, or stored credentials that vanished since the form was filled,
            // turns off stored use and asks again.
            if (credentials == null || credentials.IsNullOrEmpty())
            {
                action.UseStoredCredentials = false;
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidPassword);
                RequestNewInput(action);
                return;
            }

            // This must come before LoginAsync, which only receives LoginData.
            _credentialProvider.Credentials = credentials;
            try
            {
                await LoginAsync();
            }
            catch (OnBoardingOtpException e)
            {
                // The controller accepted the first step, so remember me is applied before moving
                // on to the OTP.
                KeepOrForgetCredentials(action, credentials);
                StartOnBoardingOtp(action, e);
                return;
            }
            catch (ErrorMessageException e)
            {
                Log.Info($"Sign-in with credentials failed: {e.Message}");
                action.ErrorMessage = e.ErrorMessage;
                // A 401 discards the provider's password: stored credentials that were rejected are forgotten too.
                if (action.UseStoredCredentials && string.IsNullOrEmpty(_credentialProvider.Credentials?.Password))
                {
                    _secureStorage.RemoveCredentials(_profileId);
                    action.UseStoredCredentials = false;
                }
                RequestNewInput(action);
                return;
            }

            // After a cancel, LoginAsync swallows the failure and returns normally, so reaching
            // here is checked again before saving anything.
            if (FinishIfCancelled(action))
            {
                return;
            }

            KeepOrForgetCredentials(action, credentials);
            Finish(LoginState.LoggingIn);
        }

        /// <summary>
        /// Remember me (or the controller's keep-me-signed-in) stores the credentials for the profile; otherwise
        /// stored ones are removed.
        /// </summary>
        private void KeepOrForgetCredentials(CredentialsLoginAction action, Credentials credentials)
        {
            // A non-null controller setting overrides the checkbox. For example, false removes the
            // stored credentials even when RememberMe is true.
            if (LoginData.ForceKeepMeSignedIn ?? action.RememberMe)
            {
                _secureStorage.StoreCredentials(credentials, _profileId);
            }
            else
            {
                _secureStorage.RemoveCredentials(_profileId);
            }
        }
    }
}
