/*
 * Runs one upkeep pass against the controller: it sets up the API connection, moves to the next CA
 * when the certificate provider asks for it, then picks a token step and carries it out.
 * SelectTokenUpdate turns token expiry and validity into _tokenUpdateStatus. The refresh,
 * authentication and entitlement steps then move that status on, whether the controller accepts or
 * refuses. Refusals that end the session raise OnLogout with a display message. Once the tokens
 * are handled, the pass updates the VPN certificate, fetches the next CA when flagged, and
 * schedules device-claim updates on a retry timer.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller pass of a connected session: keeps the connection, the claims token, the
    /// entitlement tokens, the VPN certificate, the next CA and the device claims up to date.
    /// </summary>
    public partial class ControllerLogic
    {
        /// <summary>
        /// Failures ProcessAsync absorbs are thrown on; the ones this pass handles itself (the
        /// controller refusing a token, asking for MFA, granting nothing) change the token state or
        /// log the session out.
        /// </summary>
        private async Task InternalProcessAsync(Time currentTime)
        {
            if (ShouldInitialize())
            {
                Log.Info($"Connecting to controller '{_controllerUrl}'.");
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
            }

            // Without an initialized API no call below can reach the controller, so the whole pass
            // is left for a later one.
            if (!_controllerApi.IsInitialized)
            {
                return;
            }

            // The CA switch comes before any token call, so those calls already use the connection
            // that trusts the next CA.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                SwitchToNextCaCertificate();
            }

            // The status this sets is what the token steps below act on, so it has to run before
            // them.
            SelectTokenUpdate();

            if (ShouldRefreshClaimsToken())
            {
                RefreshClaimsTokenAtController();
            }

            if (ShouldUpdateClaimsToken())
            {
                await UpdateClaimsTokenAtControllerAsync();
            }

            // StartTokenRenewal can also be set earlier in this same pass, by a rejected sign-in
            // in UpdateClaimsTokenAtControllerAsync, so renewal can start without waiting for
            // another pass.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                Log.Info($"The claims token for '{_controllerUrl}' has expired. Starting token renewal.");
                InitializeProviderHandler();
                await InitiateTokenRenewalAsync();
            }

            if (ShouldUpdateEntitlementToken())
            {
                UpdateEntitlementTokensAtController();
            }

            // Because of the short-circuit, UpdateVpnCertificate is only called when the check
            // says an update is due. A false result is only logged, and the check decides again on
            // the next pass.
            if (ShouldUpdateVpnCertificate() && !_controllerApi.UpdateVpnCertificate())
            {
                Log.Warn("The VPN certificate could not be updated. Will retry.");
            }

            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
                // The flag is cleared only after the retrieval returns. SelectTokenUpdate sets it
                // again when a renewal delivers a valid claims token, so the next CA is fetched
                // once per completed renewal.
                _checkNextCaCertificate = false;
            }

            if (_tokenProvider.ClaimsToken != null && ShouldUpdateDeviceClaims(currentTime))
            {
                // The timer restarts before the call, so a slow or failing scheduling still waits
                // a full interval before the next attempt.
                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
                await _controllerApi.StartScheduledDeviceClaimUpdateAsync();
                // The controller learns the new device claims with the next authorization.
                if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
                {
                    // Only an idle status is raised; a refresh, authentication or renewal already
                    // chosen is kept.
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                }
            }
        }

        /// <summary>
        /// Chooses the next token step from the tokens' expiry and validity (which the gateways
        /// lower through the token provider). A renewal or MFA in progress is left to finish; a
        /// renewal that brought a new claims token goes on with the entitlement update.
        /// </summary>
        private void SelectTokenUpdate()
        {
            var claimsToken = _tokenProvider.ClaimsToken;
            if (claimsToken == null)
            {
                return;
            }

            // A renewal that is still marked ongoing but now has a Valid claims token has
            // finished. It is handled before the in-progress check below, so it is not mistaken
            // for one still running.
            if (_tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing &&
                _tokenProvider.ClaimsTokenValidity == TokenValidity.Valid)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                _checkNextCaCertificate = true;
                return;
            }

            if (TokenRenewalOngoingOrWaitingForMfa())
            {
                return;
            }

            var now = DateTime.Now;
            // Only a Valid token is downgraded to Expired. An Invalid one, marked after the
            // controller refused it, stays Invalid and so leads to a refresh rather than a new
            // authentication.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Valid && claimsToken.Info.ExpirationTime <= now)
            {
                Log.Info($"Claims token [{claimsToken.Info.TokenId}] has expired.");
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            }

            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Valid &&
                _tokenProvider.AuthorizationData?.Tokens.Exists(token => token.TokenInfo.ExpirationTime <= now) == true)
            {
                Log.Info("An entitlement token has expired.");
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
            }

            // Example: claims token Valid, entitlements Expired, status NoUpdate gives
            // UpdateEntitlement. Claims token Invalid while status is UpdateClaimsToken leaves the
            // status unchanged, so a running authentication is not replaced by a refresh.
            switch (_tokenProvider.ClaimsTokenValidity)
            {
                // The guard keeps an update or renewal that was already chosen from being chosen a
                // second time.
                case TokenValidity.Expired when _tokenUpdateStatus is not (TokenUpdateStatus.UpdateClaimsToken
                    or TokenUpdateStatus.StartTokenRenewal):
                    UpdateOrRenewClaimsToken();
                    break;
                case TokenValidity.Invalid when _tokenUpdateStatus != TokenUpdateStatus.UpdateClaimsToken:
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                    break;
                case TokenValidity.Valid when _tokenProvider.EntitlementTokensValidity != TokenValidity.Valid &&
                                              _tokenUpdateStatus == TokenUpdateStatus.NoUpdate:
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                    break;
            }
        }

        /// <summary>
        /// A refresh the controller refuses falls back to authenticating again.
        /// </summary>
        private void RefreshClaimsTokenAtController()
        {
            Log.Info($"Refreshing the claims token at '{_controllerUrl}'.");
            try
            {
                _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
                // This is reached only if the refresh did not throw; a new claims token needs
                // fresh entitlement tokens.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn("The controller refused to refresh the claims token. Will authenticate again.");
                // The token is marked Expired before falling back, so its state matches the new
                // authentication that follows.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                UpdateOrRenewClaimsToken();
            }
        }

        private async Task UpdateClaimsTokenAtControllerAsync()
        {
            Log.Info($"Authenticating at '{_controllerUrl}' for a new claims token.");
            try
            {
                var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider);
                // A null response is replaced by an empty one, so HandleNewClaimsToken always
                // receives an object.
                HandleNewClaimsToken(response ?? new PostAuthenticationResponse());
            }
            catch (HttpPreconditionFailedException e)
            {
                // A body that is not valid JSON yields null, which takes the on-boarding failure
                // path with an empty message.
                var error = ParseOnBoardingError(e.Body);
                if (error is { OtpRequired: true })
                {
                    // The MFA path leaves _tokenUpdateStatus as HandleLoginMfaAsync sets it.
                    await HandleLoginMfaAsync(error);
                    return;
                }

                Log.Warn($"On-boarding failed at '{_controllerUrl}'. {error?.Message}");
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            }
            catch (HttpUnauthorizedException)
            {
                // The rejected sign-in is dropped; a provider that can ask the user again renews.
                _identityProvider.DiscardToken(true);
                // Only a provider that can prompt the user can renew; any other provider has no
                // way to sign in again, so the session logs out.
                if (_identityProvider.RequireUiAction)
                {
                    Log.Info("The sign-in is no longer accepted. Starting token renewal.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    return;
                }

                Log.Warn($"The controller '{_controllerUrl}' no longer accepts the sign-in. Logging out.");
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LoginFailed));
            }
        }

        /// <summary>
        /// No entitlement left (or a licence refusal) ends the session; a refused claims token is
        /// refreshed first.
        /// </summary>
        private void UpdateEntitlementTokensAtController()
        {
            try
            {
                var authorizationData = _controllerApi.UpdateEntitlementTokens();
                // The status is reset before the count check, so the logout below does not leave
                // an authorization pending for the next pass.
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                // An empty token list means the user holds no entitlement at all.
                if (authorizationData.Tokens.Count == 0)
                {
                    Log.Warn($"The controller '{_controllerUrl}' granted no entitlement token. Logging out.");
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                }
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn("The controller refused the claims token while authorizing. Will refresh it.");
                // Invalid combined with RefreshClaimsToken is consistent with SelectTokenUpdate,
                // whose Invalid case chooses the same step on the next pass.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Invalid;
                _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
            }
            catch (HttpLicenseException)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LicenseError));
            }
        }

        /// <summary>
        /// Switches the connection to the next CA stored for this controller (the profiles follow
        /// it, so the selected profile is refreshed).
        /// </summary>
        private void SwitchToNextCaCertificate()
        {
            // When migration returns false nothing changes, and the selected profile is not
            // refreshed.
            if (_controllerApi.MigrateNextCaCertificate())
            {
                Log.Info($"Controller '{_controllerUrl}' is now trusted with the next CA certificate.");
                OnRefreshSelectedProfile?.Invoke();
            }
        }

        private static OnBoardingRestErrorContract ParseOnBoardingError(string body)
        {
            try
            {
                // Only FormatException is turned into null; the caller treats null as an error
                // without details.
                return Serializer.ToObject<OnBoardingRestErrorContract>(body);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
