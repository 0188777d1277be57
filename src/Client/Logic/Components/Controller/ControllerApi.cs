/*
 * Wraps a ControllerCoreApi, created in the constructor, and joins its controller calls with
 * token, certificate, secure-storage and device-claims state. The authentication flows in
 * UpdateClaimsTokenAsync and ValidateOnBoardingOtpAsync both end in HandlePostAuthenticationAsync.
 * That step stores any new on-boarding cookie, records the authentication data on the token
 * provider and starts a device claims update. The claim lists from that update are kept for later
 * scheduled updates. Several calls catch a CertificateInvalidException flagged InvalidCa, switch
 * to the next stored CA certificate through MigrateNextCaCertificate and retry once. HTTP and I/O
 * failures from the controller are logged and turned into ErrorMessageException or ErrorMessage
 * values for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Shared.Client.App.Interfaces;
using Shared.Extensions;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Besides the controller calls, this instance acts as its own VPN and CA certificate fetcher:
    /// RetrieveVpnCertificate passes `this` to the certificate provider, and SignVpnCertificate,
    /// GetCaCertificate and GetNextCaCertificate serve those interfaces.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly ControllerCoreApi _coreApi;
        /// <summary>
        /// Null until RunDeviceClaimsUpdateAsync first runs; StartScheduledDeviceClaimUpdateAsync
        /// reuses whatever lists were stored last, so a scheduled update before any authentication
        /// passes null lists to the handler.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public ControllerApi(
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout
        )
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // The core API is built and owned here, so CleanUp, ResetConnection and both
            // initialize methods only forward to it.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        public bool IsInitialized => _coreApi.IsInitialized;


        /// <summary>
        /// Raised only by UpdateEntitlementTokens, when the controller returns no entitlement
        /// tokens but sends profile settings marked both ControlledByAdmin and Force.
        /// </summary>
        public event Action<ProfileSettingsContract> OnForceProfileSettings;
        public void CleanUp()
        {
            // The core API is cleaned up first, then the device claims handler.
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            // Unlike Initialize, the CA certificate is not passed in but read from the certificate
            // provider, so it reflects any earlier migration to the next CA certificate.
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        public async Task RunDeviceClaimsUpdateAsync(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction
        )
        {
            // The lists are stored before the update starts so a later
            // StartScheduledDeviceClaimUpdateAsync repeats the same claims and script checksums.
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(
                onDemandClaims,
                deviceScriptChecksums,
                downloadFunction
            );
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // The download lambda reads _tokenProvider.ClaimsToken when it is invoked, so scripts
            // are fetched with the claims token current at download time;
            // HandlePostAuthenticationAsync instead captures the token from its authentication
            // data.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(
                _onDemandClaims,
                _deviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload)
            );
        }

        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key can be null; in that case no cookie is looked up here and
            // HandlePostAuthenticationAsync derives a key from the returned username instead.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, provider, _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);

                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    // An empty stored cookie is normalized to null so the core API receives either
                    // a real cookie or null, never an empty string.
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);
            var postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);

            // The provider's token is discarded only after post-authentication handling, including
            // the device claims update, has finished; if GetClaimsToken or that handling throws,
            // this line is not reached.
            provider.DiscardToken();

            return postAuthenticationResponse;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            var authData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);
            // The token count decides the branch: only with at least one entitlement token is the
            // new AuthorizationData stored on the token provider; otherwise the previously stored
            // data stays in place.
            if (authData.Tokens.Count > 0)
            {
                Log.Info($"{authData.Tokens.Count} new entitlement token(s) retrieved.");

                // A sorted set gathers policy names across all sites without duplicates, e.g. site
                // A with p2, p1 and site B with p1, p3 logs "Policies: p1, p2, p3".
                var policies = new SortedSet<string>();
                foreach (var site in authData.SiteEntitlements)
                {
                    Log.Info(site.ToEntitlementLogString());
                    policies.UnionWith(site.Entitlements.SelectMany(entitlement => entitlement.PolicyNames)
                        .ToHashSet());
                }

                Log.Info($"Policies: {string.Join(", ", policies)}");

                var ringfenceRules = authData.RingfenceRules;
                if (ringfenceRules is { Count: > 0 })
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var proxyAutoConfigUrl = authData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    // Empty when the URL is to be persisted, giving "will  persist", and "not"
                    // otherwise, giving "will not persist".
                    var toBePersisted = authData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {toBePersisted} persist.");
                }

                var trustedNetworkCheckDnsSuffix = authData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }

                if (authData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authData.ClientSettings}");
                }

                if (authData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authData.HelpUrl}");
                }

                _tokenProvider.AuthorizationData = authData;
            }
            else if (authData.ProfileSettings is { ControlledByAdmin: true, Force: true })
            {
                // Reached only with zero tokens; subscribers receive the forced settings, and
                // AuthorizationData on the token provider is left unchanged.
                Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authData.ProfileSettings}");
                OnForceProfileSettings?.Invoke(authData.ProfileSettings);
            }

            // Independent of the branch above: whenever the response carries a claims token, it
            // replaces the stored one, even when authorization produced no tokens.
            if (authData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authData.ClaimsToken;
            }

            return authData;
        }

        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");
            var claimsToken = _tokenProvider.ClaimsToken;
            // With no claims token or an empty distinguished name, the claims token is marked
            // expired and false is returned without contacting the controller.
            if (string.IsNullOrEmpty(claimsToken?.Info.DistinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            var retrieved = RetrieveVpnCertificate();

            if (!retrieved)
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate()
        {
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name depends on both the controller URL and the distinguished name, so a
            // different controller or identity leads to a different stored certificate entry.
            var name = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
            // Passes this instance as the fetcher, whose SignVpnCertificate uses the current
            // claims token, along with secure storage and the computed name.
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, name);
        }
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(
            AuthenticationData authenticationData,
            string onBoardingKey)
        {
            // Fallback when the caller had no provider-based key: a key is built from the username
            // in the returned claims token, so a cookie can still be stored for it.
            if (onBoardingKey == null)
            {
                var username = authenticationData.ClaimsToken.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, username, _systemInformationProvider.DeviceInfo);
            }

            var response = new PostAuthenticationResponse();
            // A cookie is stored only when the controller sent one and a key exists; otherwise
            // nothing in secure storage changes.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                response.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Authentication data is published on the token provider before the device claims
            // update begins.
            _tokenProvider.AuthenticationData = authenticationData;

            // The download lambda captures the claims token from this authentication response
            // rather than reading the token provider later.
            await RunDeviceClaimsUpdateAsync(
                authenticationData.OnDemandClaims,
                authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload)
            );

            return response;
        }

        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException exception)
            {
                // Rethrows unless the failure is an invalid CA and a next CA certificate was found
                // and applied; in that case the refresh is retried once, and a second failure
                // propagates.
                if (!exception.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }

                // The same claims token is sent again; only the core API's CA certificate has
                // changed.
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
        }

        public bool MigrateNextCaCertificate()
        {
            var controllerUrl = _coreApi.ControllerUrl;

            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");
            // The next CA certificate is looked up by the controller's host name.
            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                // With no next certificate, the certificate provider's force-update flag is reset
                // to NoUpdate and the caller's original error is rethrown by the retrying methods.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core API switches to the next certificate first, while
            // _certificateProvider.CaCertificate still holds the old one.
            // MigrateProfilesCaFingerprints and the current on-boarding prefix below read the old
            // value from it, so the assignment further down must stay after them.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");

            MigrateProfilesCaFingerprints(nextCaCertificate);

            var currentOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);

            // Storage is migrated from the prefix of the old CA certificate to that of the next
            // one, so on-boarding cookies stay reachable under keys built from the new
            // certificate.
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentOnBoardingPrefix, nextOnBoardingPrefix);

            _certificateProvider.CaCertificate = nextCaCertificate;
            // Flags a VPN certificate update after the switch to the new CA certificate.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        /// <summary>
        /// Returns true only when the core API yields a non-null seed; IOException and
        /// HttpException are logged and give false, while any other exception propagates.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                // A password is sent only for credential-based providers; for others it is null.
                var password = (identityProvider as CredentialProvider)?.Credentials.Password;
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException exception)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {exception.Message}");
            }
            catch (HttpException exception)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, failures are thrown: an IOException becomes an
        /// ErrorMessageException with its message and an HttpException becomes one with the
        /// internal-error text. An exception from the retry inside the certificate catch is not
        /// handled by the sibling catch clauses and propagates as-is.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException exception)
            {
                if (!exception.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }

                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (IOException exception)
            {
                Log.Error($"Connection to controller during on-boarding OTP seed initialization has failed. Reason: {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpException exception)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For push OTP seeds that ask for the password, the credential password replaces
                // the entered OTP.
                if (seed is PushOtp { SendPassword: true } &&
                    identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                // Null for any seed that is not a RADIUS challenge.
                var state = (seed as RadiusChallenge)?.State;

                AuthenticationData authenticationData;
                try
                {
                    // Seeds without a timeout send 0.
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp,
                        state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException exception)
                {
                    if (!exception.InvalidCa || !MigrateNextCaCertificate())
                    {
                        throw;
                    }

                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp,
                        state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }

                // The key is built after the call, from the CA certificate that may just have been
                // migrated, so it matches the storage prefix now in use; it can be null for
                // providers without a distinguished key.
                var key = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, identityProvider, _systemInformationProvider.DeviceInfo);
                // When the user cancels after the server already accepted the OTP, the on-boarding
                // cookie, where the provider has a key for it, is still kept so the device counts as
                // on-boarded. The method then returns null and sets no tokens.
                if (isCanceled())
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response.");
                    if (key != null)
                    {
                        _secureStorage.StoreOnBoardingCookie(key, authenticationData.OnBoardingCookie);
                    }
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                var response = await HandlePostAuthenticationAsync(authenticationData, key);

                identityProvider.DiscardToken();

                return response;
            }
            catch (HttpException ex) when (ex is not HttpPreconditionFailedException)
            {
                string errorMessage = null;

                // A 401 body is parsed as an authentication error: FailureType "Login" means the
                // first authentication step expired, so the provider token is discarded and the
                // caller must restart login via OnBoardingLoginException.
                if (ex.StatusCode == 401)
                {
                    var error = Serializer.ToObject<AuthenticationErrorContract>(ex.Body);
                    if (error.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }

                    errorMessage = error.Message;
                }

                // A RADIUS challenge with a non-empty state that gets 401 or 500 asks the caller
                // to reinitialize the challenge, carrying any message parsed from a 401.
                if (!string.IsNullOrEmpty((seed as RadiusChallenge)?.State)
                    && ex.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(ex, errorMessage);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                // Statuses that do not count as invalid input are rethrown as the original
                // HttpException.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
                {
                    throw;
                }

                var isPush = seed is PushOtp;
                var isFido2 = seed is FIDO2Otp;
                var userMightMissed = true; // called only for On-boarding OTP
                // The OTP error text depends on whether the seed was push or FIDO2, and the
                // controller message, if any, is attached.
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(isPush, isFido2, userMightMissed),
                    errorMessage
                );
            }
        }

        /// <summary>
        /// Not async: all work runs before a completed task is returned, so every failure is thrown
        /// directly to the caller rather than through a faulted task.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password should be sent, a credential provider's password is used; any
            // other provider sends the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);

                // On cancel the newly issued claims token is dropped, the stored token stays
                // unchanged and no error is raised.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return Task.CompletedTask;
                }

                // A null token without an exception is reported as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                string errorMessage = null;
                if (ex.StatusCode == 401)
                {
                    // Only a 401 body is parsed, here as a REST error, to extract a message for
                    // display.
                    var restError = Serializer.ToObject<RestErrorContract>(ex.Body);
                    errorMessage = restError.Message;
                }

                // Unlike the on-boarding path, any non-null state triggers reinitialization on 401
                // or 500, including an empty one.
                if (info.State != null && ex.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(ex, errorMessage);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                // Here whether the status counts as invalid input is passed on, whereas
                // on-boarding always passes true.
                var isInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInvalidInput),
                    errorMessage
                );
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn($"Claims token update failed: {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports through the return value and errorMessage instead of throwing for HTTP, I/O and
        /// claims-token failures; errorMessage stays null only on success.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException ex)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                var message = DisplayMessages.InternalError;

                // For invalid-input responses the message follows what was sent: a non-empty SAML
                // token first, then signed certificate data, otherwise a password; all other
                // statuses give the internal-error text.
                if (HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {ex.Message}");
                errorMessage = new ErrorMessage(ex.Message);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn($"Claims token update failed: {ex.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file is deleted whether or not the upload succeeds; an upload exception still
        /// reaches the caller after deletion.
        /// </summary>
        public void UploadLogs(string id, string hostname, string zipPath)
        {
            try
            {
                _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            }
            finally
            {
                System.IO.File.Delete(zipPath);
            }
        }

        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            // Both fingerprints are lowercase SHA-256 thumbprints; if either certificate is null,
            // profiles are left unmigrated.
            var nextFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var currentFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();

            if (nextFingerprint is null || currentFingerprint is null)
            {
                return;
            }

            _setup.MigrateProfilesCaFingerprints(currentFingerprint, nextFingerprint);
        }

        public string SignVpnCertificate(string rsaPublicKey)
        {
            // Signs the given RSA public key with the current claims token; this is the callback
            // handed to the certificate provider in RetrieveVpnCertificate.
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // Takes the controller URL explicitly instead of the one the core API holds.
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // The next CA certificate is requested with the current claims token.
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        public void Logout()
        {
            // Only the controller is told; tokens held by the token provider are not cleared here.
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }
    }
}
