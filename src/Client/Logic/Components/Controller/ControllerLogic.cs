/*
 * Runs the client's periodic work against the controller and keeps a small state machine for
 * claims and entitlement tokens. `ProcessAsync` is gated by an increasing retry timer. It restarts
 * that timer before each attempt and resets it only on success, so a logged failure makes the next
 * call wait. `_tokenUpdateStatus` decides which token step is due: the `Should*` predicates read
 * it together with API initialization and token and certificate state. The MFA, renewal and
 * new-token callbacks move it forward or back.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using System;
using System.IO;
using System.Threading.Tasks;
using CertificationForceUpdate = Shared.Client.Logic.Provider.Interfaces.CertificationForceUpdate;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// Raised with `false` and an internal-error message when the MFA consumable reports a
        /// fatal error.
        /// </summary>
        public event LogoutDelegate OnLogout;
        public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
        public event Action OnCollectiveFailoverTriggered;
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Starts as `NoUpdate`, the first enum member and so the default value, until some step
        /// assigns another state.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        /// <summary>
        /// Gates every `ProcessAsync` call; reset on success, by `ResetRetryTimer` and never by a
        /// failed attempt.
        /// </summary>
        private readonly RetryTimer _controllerRetryTimer;
        /// <summary>
        /// Decides when device claims are due again; its period is the constructor's
        /// `updateDeviceClaimsFrequencySeconds`.
        /// </summary>
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;
        /// <summary>
        /// Starts true and is set back to true on every new claims token, so the next CA
        /// certificate is checked again after each login or renewal.
        /// </summary>
        private bool _checkNextCaCertificate = true;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControllerLogic(ControllerUrl controllerUrl,
                               IdentityProvider identityProvider,
                               ControllerApi controllerApi,
                               UserActionLifeCycleLogic userActionLifeCycleLogic,
                               ITokenProvider tokenProvider,
                               ICertificateProvider certificateProvider,
                               ISiteStatusProvider siteStatusProvider,
                               int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both token validities start as `Valid`, so the entitlement and VPN predicates do not
            // block before the first claims token arrives.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            // Built from 1.0 and 60.0 `TimePassed` values and starts in the `Inactive` behavior.
            _controllerRetryTimer = new RetryTimerIncreasing((TimePassed)1.0,
                                                             (TimePassed)60.0,
                                                             RetryTimer.Behavior.Inactive);
            _updateDeviceClaimsRetryTimer = new RetryTimer((TimePassed)updateDeviceClaimsFrequencySeconds,
                                                           RetryTimer.Behavior.Normal);
            _certificateProvider = certificateProvider;
        }

        public void Dispose()
        {
            // Logout runs on a pool task and is waited on for at most three seconds. `CleanUp`
            // below therefore runs even if logout hangs, and any logout exception is only logged.
            Task.Run(() =>
            {
                try
                {
                    Log.Info("Logging out from controller.");
                    _controllerApi.Logout();
                    Log.Debug("Logout successful.");
                }
                catch (Exception e)
                {
                    Log.Info($"Logout failed. Reason: {e.Message}");
                }
            }).Wait(TimeSpan.FromSeconds(3));
            Log.Debug("Cleaning up controller API.");
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Nothing runs until the retry timer allows it, so callers may call this on every
            // tick.
            if (!_controllerRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }
            try
            {
                // The timer is restarted before the attempt. Any exception caught below leaves it
                // running, which delays the next attempt, while success resets it immediately.
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                await InternalProcessAsync(currentTime);
                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException e) when (e.InvalidCa)
            {
                // An invalid CA toggles the provider's setting. A first failure switches to
                // `NextCaCert`. A failure while already on `NextCaCert` goes back to `NoUpdate`,
                // which the log message describes as trying the old CA.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try" +
                        $" with the old CA. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                    return;
                }
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA " +
                    $"certificate. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
            catch (HttpNotAcceptableException e)
            {
                // Unlike the other failures, this one is not swallowed. It reaches the caller as
                // `ApiVersionIncompatibleException` and keeps the original as inner exception.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOErrorMessageException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        private void InitializeProviderHandler()
        {
            // Created only once; later calls keep the existing handler.
            _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
        }

        private void UpdateOrRenewClaimsToken()
        {
            // When the identity provider needs UI interaction the claims token cannot be fetched
            // silently, so a renewal is started instead.
            _tokenUpdateStatus = _identityProvider.RequireUiAction
                ? TokenUpdateStatus.StartTokenRenewal
                : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // Entering `WaitingForMfa` blocks VPN certificate updates via
            // `TokenRenewalOngoingOrWaitingForMfa` until a callback changes the state.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
            // The pending renewal result is reported as null before the MFA consumable is queued.
            _userActionLifeCycleLogic.TokenRenewalResult(null);
            await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
                mfaMessage: onBoardingRestErrorContract.OtpMessage,
                HandleNewClaimsToken,
                HandleAuthenticationForMfaExpired,
                fatalError: () => OnLogout?.Invoke(false, new ErrorMessage(Resources.DisplayMessages.InternalError)),
                collectiveFailover: () => OnCollectiveFailoverTriggered?.Invoke()));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            // An expired MFA authentication sends the state machine back to a plain claims token
            // update.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
        {
            if (authResponse.PasswordWarning == null)
            {
                _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
            }
            else
            {
                // Blocks synchronously on the consumable, so the state changes below happen only
                // after it completes.
                _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(
                                            authResponse.PasswordWarning.Message,
                                            authResponse.PasswordWarning.Expires)).GetAwaiter().GetResult();
            }
            // A fresh claims token is followed by an entitlement update and a new check of the
            // next CA certificate.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // Initialization needs both a controller URL and a CA certificate, and happens only
            // while the API is not yet initialized.
            return !_controllerApi.IsInitialized &&
                _controllerUrl != null &&
                _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            if (!_controllerApi.IsInitialized || _identityProvider == null)
            {
                return false;
            }
            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized || _identityProvider == null)
            {
                return false;
            }
            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlement is fetched only with a claims token marked `Valid`; `Expired` or any
            // other validity blocks it.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
            {
                return false;
            }
            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            return _tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing ||
                   _tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // A VPN certificate is requested when none exists or an update is forced. It also
            // needs an initialized API, a claims token that is present and not expired, and no
            // renewal or MFA in progress.
            return _controllerApi.IsInitialized &&
                (_certificateProvider.VpnCertificate == null ||
                    _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
                _tokenProvider.ClaimsToken != null &&
                _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                !TokenRenewalOngoingOrWaitingForMfa();
        }

        private bool ShouldCheckNextCaCertificate()
        {
            return _controllerApi.IsInitialized &&
                   _tokenProvider.ClaimsToken != null &&
                   _checkNextCaCertificate;
        }

        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // A suspended site or an expired claims token suppresses device claim updates even
            // when the timer is due.
            return !_siteStatusProvider.Suspended &&
                   _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                   _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ResetDeviceClaimUpdateTimer()
        {
            _updateDeviceClaimsRetryTimer.Reset();
        }

        private async Task InitiateTokenRenewalAsync()
        {
            // Marked ongoing before the consumable is queued. If authentication expires, the
            // callback returns to `UpdateClaimsToken`.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

            await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(
                authenticationExpiredAction: () => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }

        /// <summary>
        /// States of the claims and entitlement token cycle. Only the values held in
        /// `_tokenUpdateStatus` drive the `Should*` predicates.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa
        }
    }
}
