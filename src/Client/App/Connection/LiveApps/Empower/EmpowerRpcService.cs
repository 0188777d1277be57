/*
 * Turns calls from the UI side into work for the client: nearly every public method logs the call,
 * wraps its arguments in a contract object, wraps that in a matching logic object, and hands it to
 * the incoming contract logic's ContractResponse, returning the result as a plain object. A few
 * calls skip contracts and go straight to the inherited StatusProvider or to lifecycle methods
 * such as Logout, SuspendAsync, Resume and Shutdown. The instance holds three values fixed at
 * construction: the contract logic every call goes through, the web flag read by NotAllowedOnWeb,
 * and the live app instance id stamped on SAML logins. Methods that refuse web clients call
 * NotAllowedOnWeb after logging but before building any contract, so a refused call leaves a log
 * line and nothing else.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Debug;
using StreamJsonRpc;
using Shared.Client.DeviceClaims;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// Extends EmpowerRpcServiceHandshake, which receives the StatusProvider in the constructor and
    /// exposes it to this class as StatusProvider.
    /// </summary>
    public class EmpowerRpcService : EmpowerRpcServiceHandshake
    {
        /// <summary>
        /// Every contract-based call below passes through this one object via ContractResponse, so
        /// its behaviour decides the result returned to the caller.
        /// </summary>
        private readonly Incoming.EmpowerIncomingContractLogic _incomingContractLogic;
        /// <summary>
        /// Read only by NotAllowedOnWeb; ready checks the client type through
        /// StatusProvider.AppSettings instead of this flag.
        /// </summary>
        private readonly bool _isWeb;
        /// <summary>
        /// Copied into the LoginSamlContract built by both loginSaml and switchUserExternal, so
        /// both carry the same instance id.
        /// </summary>
        private readonly Guid _liveAppInstance;

        public EmpowerRpcService(StatusProvider statusProvider, Incoming.EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) : base(statusProvider)
        {
            _incomingContractLogic = incomingContractLogic;
            _isWeb = isWeb;
            _liveAppInstance = liveAppInstance;
        }

        /// <summary>
        /// With no arguments this behaves as ready(true, null): auto login on and no stored
        /// settings blob passed to StatusProvider.Ready.
        /// </summary>
        public void ready(bool autoLogin = true, string storedSettingsBlob = null)
        {
            // Some async can happen in here, so we don't block the UI request waiting for this to finish
            // But, the RPC call must return quickly. There are no required deliverables to the UI
            // So using fast forget pattern as UI calls into many methods immediately 
            StatusProvider.Ready(new ReadyParams{AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob});
            // Only for a web client type, the same RemoveLoginErrorContractLogic call that
            // removeLoginError makes is issued right after Ready, and its result is discarded
            // because this method returns nothing.
            if (StatusProvider.AppSettings.ClientType == ClientType.Web)
                _incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }

        /// <summary>
        /// Has no web check, so web clients may call it, unlike removeProfile which uses the same
        /// contract type.
        /// </summary>
        public object setProfile(string profile)
        {
            Log.Debug("setProfile to '" + profile + "'");
            return _incomingContractLogic.ContractResponse<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract{Profile = profile}));
        }

        /// <summary>
        /// Builds the same SetProfileContract as setProfile; only the logic class differs, so the
        /// effect is decided by RemoveProfileContractLogic.
        /// </summary>
        public object removeProfile(string profile)
        {
            Log.Debug("removeProfile '" + profile + "'");
            // Throws for web clients before the contract is built, so no profile is touched.
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<SetProfileContract>(
                new RemoveProfileContractLogic(new SetProfileContract {Profile = profile}));
        }

        public object setAutoStart(bool autoStart)
        {
            Log.Debug($"SetAutoStart to '{autoStart}'");
            // Desktop only; a web caller gets the RPC error and the auto-start setting is never
            // passed on.
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract{AutoStart = autoStart}));
        }

        /// <summary>
        /// No NotAllowedOnWeb call here, so this setting can be changed from web clients too.
        /// </summary>
        public object setAutoSaml(bool autoSaml)
        {
            Log.Debug($"SetAutoSaml to '{autoSaml}'");
            return _incomingContractLogic.ContractResponse<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract{AutoSaml = autoSaml}));
        }

        /// <summary>
        /// The argument name enabled maps to the contract's KeepCredentials field.
        /// </summary>
        public object setKeepCredentials(bool enabled)
        {
            Log.Debug($"SetKeepCredentials to '{enabled}'");
            return _incomingContractLogic.ContractResponse<SetKeepCredentialsContract>(new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract{ KeepCredentials = enabled}));
        }

        public object setPinCaching(bool pinCaching)
        {
            Log.Debug($"SetPinCaching to '{pinCaching}'");
            // Refused for web clients before the pin caching contract is built.
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract{PinCaching = pinCaching}));
        }

        /// <summary>
        /// The string parameter is never read, so a call with or without an argument produces the
        /// same empty contract; several methods below share this shape.
        /// </summary>
        public object verifyUserApproval(string _ = null)
        {
            Log.Debug("VerifyUserApproval");
            return _incomingContractLogic.ContractResponse<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
        }

        /// <summary>
        /// Uses the same SetMimeUrlContractLogic as setMimeUrl but leaves the contract's AutoLogin
        /// unset, so the two calls differ only in that field.
        /// </summary>
        public object setProvidedUrl(string url)
        {
            Log.Debug("SetProvidedUrl with '" + url + "'");
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract{Url = url}));
        }

        /// <summary>
        /// Same UrlContract type as the two URL setters, but routed to ValidateUrlContractLogic.
        /// </summary>
        public object validateUrl(string url)
        {
            Log.Debug("ValidateUrl with '" + url + "'");
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<UrlContract>(new ValidateUrlContractLogic(new UrlContract{Url = url}));
        }

        /// <summary>
        /// Both url and autoLogin go into the contract; the log line records both values.
        /// </summary>
        public object setMimeUrl(string url, bool autoLogin)
        {
            Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract{Url = url, AutoLogin = autoLogin}));
        }

        public object setLocale(string locale)
        {
            Log.Debug("setLocale to '" + locale + "'");
            return _incomingContractLogic.ContractResponse<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract{Locale = locale}));
        }

        /// <summary>
        /// Only the username is logged; the password goes only into the contract, and the logic
        /// object also receives the crypto key from StatusProvider.AppSettings.
        /// </summary>
        public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
        {
            Log.Debug("LoginCredentials with username '" + username + "'");
            // rememberMe and useStoredCredentials default to false when the caller omits them.
            return _incomingContractLogic.ContractResponse<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract{ Username = username, Password = password, RememberMe = rememberMe, UseStoredCredentials = useStoredCredentials }, StatusProvider.AppSettings.CryptoKey));
        }

        /// <summary>
        /// Sends a LoginSamlContract with only the live app instance set, leaving SwitchUser unset.
        /// </summary>
        public object loginSaml(string _ = null)
        {
            Log.Debug("LoginSaml");
            return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract{LiveAppInstance = _liveAppInstance}));
        }

        /// <summary>
        /// Same logic class and instance id as loginSaml, but with SwitchUser set to true.
        /// </summary>
        public object switchUserExternal(string _ = null)
        {
            Log.Debug("SwitchUserExternal");
            return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract{SwitchUser = true, LiveAppInstance = _liveAppInstance}));
        }

        /// <summary>
        /// The thumbprint is not logged, only the call name.
        /// </summary>
        public object loginCertificate(string thumbprint)
        {
            Log.Debug("LoginCertificate");
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract{Thumbprint = thumbprint}));
        }

        /// <summary>
        /// The pin goes only into the contract and is not logged.
        /// </summary>
        public object loginCertificatePin(string pin)
        {
            Log.Debug("LoginCertificatePin");
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract{Pin = pin}));
        }

        /// <summary>
        /// Shares LoginCertificatePinContractLogic with loginCertificatePin; here CancelPin is true
        /// and no Pin is set, so that logic class sees a cancel rather than a pin.
        /// </summary>
        public object loginCertificatePinCancel(string _ = null)
        {
            Log.Debug("LoginCertificatePinCancel");
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract{CancelPin = true}));
        }

        /// <summary>
        /// Uses a different logic class, LoginCertificateRefreshLogic, with Refresh set on the same
        /// contract type.
        /// </summary>
        public object loginCertificateRefresh(string _ = null)
        {
            Log.Debug("loginCertificateRefresh");
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificateRefreshLogic(new LoginCertificateContract{Refresh = true}));
        }

        public object loginMfaCode(string pin)
        {
            Log.Debug("LoginMfaCode");
            return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract{Pin = pin}));
        }

        /// <summary>
        /// No input beyond the call itself, so an EmptyContract is passed.
        /// </summary>
        public object loginMfaFido2(string _ = null)
        {
            Log.Debug("LoginMfaFido2");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()));
        }

        /// <summary>
        /// Reuses LoginMfaCodeContract from loginMfaCode; only the logic class marks it as a FIDO2
        /// pin.
        /// </summary>
        public object loginMfaFido2Pin(string pin)
        {
            Log.Debug("LoginMFaFido2Pin");
            return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract {Pin = pin}));
        }

        public object loginMfaPush(string _ = null)
        {
            Log.Debug("LoginMfaPush");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()));
        }

        /// <summary>
        /// Same call ready makes automatically for web clients; here the result is returned to the
        /// caller.
        /// </summary>
        public object removeLoginError(string _ = null)
        {
            Log.Debug("removeLoginError");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }

        /// <summary>
        /// This and the next two cancel-style calls all send an EmptyContract and differ only in
        /// the logic class.
        /// </summary>
        public object abortProfileSelection(string _ = null)
        {
            Log.Debug("AbortProfileSelection");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract()));
        }

        public object cancelAutoLogin(string _ = null)
        {
            Log.Debug("CancelAutoLogin");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract()));
        }

        public object cancelLogin(string _ = null)
        {
            Log.Debug("CancelLogin");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()));
        }

        /// <summary>
        /// Calls Logout directly with no contract and returns nothing; web clients are allowed.
        /// </summary>
        public void logout(string _ = null)
        {
            Log.Debug("Logout");
            _incomingContractLogic.Logout();
        }

        /// <summary>
        /// The only async call here; since the method is async, an exception from NotAllowedOnWeb
        /// ends up in the returned Task rather than being thrown at the call.
        /// </summary>
        public async Task suspendAsync(string _ = null)
        {
            Log.Debug("Suspend");
            NotAllowedOnWeb();
            await _incomingContractLogic.SuspendAsync();
        }

        /// <summary>
        /// Refused for web clients before Resume runs.
        /// </summary>
        public void resume(string _ = null)
        {
            Log.Debug("Resume");
            NotAllowedOnWeb();
            _incomingContractLogic.Resume();
        }

        /// <summary>
        /// Logged at Info rather than Debug, so a quit request shows up in the log at that level
        /// too.
        /// </summary>
        public void quit(string _ = null)
        {
            Log.Info("Quit request received from UI.");
            NotAllowedOnWeb();
            _incomingContractLogic.Shutdown();
        }

        /// <summary>
        /// From here on the respond* calls pass the caller's id into the contract unchanged; each
        /// picks its own logic class.
        /// </summary>
        public object respondMotd(string id)
        {
            Log.Debug("respondMotd with id: " + id);
            return _incomingContractLogic.ContractResponse<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id }));
        }

        public object respondUnsupportedShortcut(string id)
        {
            Log.Debug("respondUnsupportedShortcut with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract{Id = id}));
        }

        public object activateUserAction(string id)
        {
            Log.Debug("activateUserAction with id: " + id);
            return _incomingContractLogic.ContractResponse<UserActionContract>(new ActivateActionContractLogic(new UserActionContract{ Id = id }));
        }

        public object deactivateUserAction(string id)
        {
            Log.Debug("deactivateUserAction with id: " + id);
            return _incomingContractLogic.ContractResponse<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract{ Id = id }));
        }

        public object respondMessage(string id)
        {
            Log.Debug("RespondMessage with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract { Id = id }));
        }

        /// <summary>
        /// Both id and reason are logged and placed in the contract.
        /// </summary>
        public object respondReason(string id ,string reason)
        {
            Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
            return _incomingContractLogic.ContractResponse<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract{Id = id, Reason = reason}));
        }

        /// <summary>
        /// Only the id is logged; the password goes only into the contract.
        /// </summary>
        public object respondRenewCredentials(string id, string password)
        {
            Log.Debug("RespondRenewCredentials with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract{ Id = id, Password = password }));
        }

        public object respondRenewCertificate(string id)
        {
            Log.Debug("RespondRenewCertificate with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id }));
        }
        
        /// <summary>
        /// The pin is placed in the contract but not logged.
        /// </summary>
        public object respondRenewCertificatePin(string id, string pin)
        {
            Log.Debug("RespondRenewCertificatePin with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin}));
        }

        public object respondRenewExternal(string id)
        {
            Log.Debug("RespondRenewExternal with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id }));
        }

        /// <summary>
        /// Shares RespondMfaContract with respondMfaFido2Pin; RespondMfaContractLogic is what sets
        /// it apart.
        /// </summary>
        public object respondMfaCode(string id, string pin)
        {
            Log.Debug("RespondMfaCode with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin}));
        }
        public object respondMfaFido2(string id)
        {
            Log.Debug("RespondMfaFido2 with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract{Id = id}));
        }

        public object respondMfaFido2Pin(string id, string pin)
        {
            Log.Debug("RespondMfaFido2Pin with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract {Id = id, Pin = pin}));
        }

        /// <summary>
        /// Uses UserActionContract, the same type as the activate and deactivate user action calls.
        /// </summary>
        public object respondMfaPush(string id)
        {
            Log.Debug("RespondMfaPush with id: " + id);
            return _incomingContractLogic.ContractResponse<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract { Id = id }));
        }

        /// <summary>
        /// Password stays out of the log; only the id is recorded.
        /// </summary>
        public object respondEnterPassword(string id, string password)
        {
            Log.Debug("respondEnterPassword with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password}));
        }
        
        /// <summary>
        /// Overloaded by parameter count: this one-argument form uses the non-pin logic with a
        /// RespondGenericContract.
        /// </summary>
        public object respondEnterPasswordCertificate(string id)
        {
            Log.Debug("respondEnterPasswordCertificate with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract{Id = id}));
        }
        
        /// <summary>
        /// The two-argument form adds the pin and routes to
        /// RespondEnterPasswordCertificatePinContractLogic; both forms write the same log text.
        /// </summary>
        public object respondEnterPasswordCertificate(string id, string pin)
        {
            Log.Debug("respondEnterPasswordCertificate with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract {Id = id, Pin = pin}));
        }

        public object respondEnterPasswordExternal(string id)
        {
            Log.Debug("respondEnterPasswordExternal with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract {Id = id}));
        }

        /// <summary>
        /// This call and the cancel variant below both send only an id; the logic class decides
        /// whether to reconnect or cancel.
        /// </summary>
        public object respondReconnectFallbackProfile(string id)
        {
            Log.Debug("respondReconnectFallbackProfile with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondReconnectFallbackProfile(new RespondGenericContract {Id = id}));
        }

        public object respondCancelReconnectFallbackProfile(string id)
        {
            Log.Debug("respondCancelReconnectFallbackProfile with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondCancelReconnectFallbackProfile(new RespondGenericContract {Id = id}));
        }
        
        public object respondClientUpdate(string id)
        {
            Log.Debug("respondClientUpdate with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondClientUpdateContractLogic(new RespondGenericContract {Id = id}));
        }

        /// <summary>
        /// The log line omits the id, unlike most respond calls.
        /// </summary>
        public object respondProfileConfigurationUpdate(string id)
        {
            Log.Debug("respondProfileConfigurationUpdate");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id }));
        }

        /// <summary>
        /// Logs under the name respondUserActionBack, not the method name, so search logs for that
        /// text.
        /// </summary>
        public object triggerUserActionBack(string id)
        {
            Log.Debug("respondUserActionBack");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondUserActionBackLogic(new RespondGenericContract {Id = id}));
        }

        public object appTriggered(string id)
        {
            Log.Debug("appTriggered with id: " + id);
            return _incomingContractLogic.ContractResponse<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract { Id = id }));
        }

        /// <summary>
        /// id is optional here and may reach the contract as null.
        /// </summary>
        public object appCancelled(string id = null)
        {
            Log.Debug("respondAppCancelled with id: " + id);
            return _incomingContractLogic.ContractResponse<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract { Id = id }));
        }

        /// <summary>
        /// Returns StatusProvider.SaveLogs's string straight to the caller with no contract.
        /// </summary>
        public string saveLogs(string _ = null)
        {
            Log.Debug("saveLogs");
            return StatusProvider.SaveLogs();
        }

        public object getEntitlements(string _ = null)
        {
            Log.Debug($"getEntitlements");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract()));
        }

        /// <summary>
        /// Browser and host go into the contract but are not logged; only locale, os and deviceId
        /// are.
        /// </summary>
        public object systemInformation(string locale, string os, string deviceId, Incoming.Contracts.BrowserInformation browser, string host)
        {
            Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
            return _incomingContractLogic.ContractResponse<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract
            {
                    Locale = locale,
                    Os = os,
                    DeviceId = deviceId,
                    Browser = browser,
                    Host = host
            }));
        }

        /// <summary>
        /// Notifies StatusProvider directly; nothing is returned to the caller.
        /// </summary>
        public void portalBannerShown()
        {
            Log.Debug("Portal introduction banner has been shown");
            StatusProvider.PortalIntroductionShown();
        }

        /// <summary>
        /// Always passes true, so this call can only set the flag, never clear it.
        /// </summary>
        public void setNoIntroMessage()
        {
            Log.Debug("setNoIntroMessage received");
            StatusProvider.SetNoIntroMessage(true);
        }
        
        /// <summary>
        /// No web check, so any client can trigger the profile reload; the warning marks each use
        /// in the log.
        /// </summary>
        public void reloadWebProfiles()
        {
            Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
            StatusProvider.ReloadWebProfiles();
        }

        /// <summary>
        /// Throwing LocalRpcException makes StreamJsonRpc send the caller an error response
        /// with code -10 and the message "Not allowed". Callers run this after their log line and
        /// before any contract call, so a refused call is still logged but changes nothing.
        /// </summary>
        private void NotAllowedOnWeb()
        {
            // Non-web clients return at once, so the calling method goes on to build its contract.
            if (!_isWeb) return;
            Log.Warn("Web Client attempted an API that is not allowed.");
            throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
        }
    }
}
