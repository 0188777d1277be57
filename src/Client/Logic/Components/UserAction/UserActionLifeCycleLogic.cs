/*
 * Every action goes through Show, which wires its Submit to Run and its Cancel back to a waiting
 * state. Run executes the answer on the thread pool and turns any exception into Retry, which puts
 * an error on the action and shows it again. Done removes the action instead. Password, OTP and
 * renewal answers branch on IdentityProvider and on the seed type, so IdentityProvider must be set
 * before remedies or renewals arrive; the external branches dereference it. One ProviderHandler is
 * kept and reused until forceNew or CleanUp. Renewal MFA talks to IControllerApi directly, while
 * remedies go through IRemedyActionHandler.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using UiUserAction = Shared.Client.Logic.Components.Ui.ProviderActions.UserAction;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what the controller and the gateways ask of the user into actions in the session's ActionCenter and
/// carries the UI's answers (Submit/Cancel on the action) to the controller. ConsumeAsync and the remedy
/// handlers return once the action is shown; the outcome goes through the consumable's callbacks and the
/// controller: a new claims token lands in the TokenProvider (ControllerApi sets it), which hands it on to the
/// gateways.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer
{
    /// <summary>
    /// Fixed ids let Notify and Show find the earlier action of the same kind and replace or keep
    /// it, rather than stacking duplicates.
    /// </summary>
    private const string RenewalMfaId = "renewal-mfa";
    private const string TokenRenewalNotificationId = "token-renewal-notification";
    private const string TokenRevocationId = "token-revocation";
    private const string SessionRemovedId = "session-removed";

    private readonly IActionCenter _actionCenter;
    private readonly IControllerApi _controllerApi;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Created lazily by CreateProviderHandler and shared by every later call until CleanUp or a
    /// forced replacement.
    /// </summary>
    private ProviderHandler _providerHandler;

    public UserActionLifeCycleLogic(IActionCenter actionCenter, IControllerApi controllerApi,
        IRemedyActionHandler remedyActionHandler, ITokenProvider tokenProvider,
        ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager)
    {
        _actionCenter = actionCenter;
        // A new claims token ends a pending renewal.
        tokenProvider.OnClaimsTokenUpdated += _ => TokenRenewalResult(null);
        _controllerApi = controllerApi;
        _remedyActionHandler = remedyActionHandler;
        _providerHandlerFactory = providerHandlerFactory;
        _settingsManager = settingsManager;
        // respondMotd: a confirmed message of the day is not shown again.
        actionCenter.OnMessageOfTheDayConfirmed += settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
    }

    /// <summary>
    /// The session's identity provider, known once the controller is set up (the session sets it then).
    /// </summary>
    public IdentityProvider IdentityProvider { get; set; }

    /// <summary>
    /// The session's browser sign-in handler (SAML, OIDC; null for the other providers), shared by token
    /// renewals and external password remedies. forceNew replaces the current one.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool forceNew)
    {
        // The old handler is cleaned up before a new one takes its place. The factory may return
        // null, and callers turn that into a SamlFailed error.
        if (forceNew || _providerHandler == null)
        {
            _providerHandler?.CleanUp();
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(identityProvider);
        }

        return _providerHandler;
    }

    /// <summary>
    /// Shows the action for a consumable. Returns once it is shown (MFA: once its seed is there).
    /// </summary>
    public async Task ConsumeAsync(IConsumable consumable)
    {
        // The branch is chosen by the consumable's concrete type. Only the MFA branch awaits
        // anything, and that is its seed setup.
        switch (consumable)
        {
            case MotdConsumable motd:
                ShowMessageOfTheDay(motd);
                break;
            case PasswordWarningConsumable passwordWarning:
                // Only the latest password warning stays pending.
                RemoveRequests(typeof(PasswordExpirationAction));
                var expiration = new PasswordExpirationAction(passwordWarning.Message, passwordWarning.Expires);
                Show(expiration, DoneOnSubmit(expiration));
                break;
            case ProfileConfigurationConsumable profileConfiguration:
                // Submit removes the update action first and then awaits the apply; an exception
                // from the apply reaches Run, which shows the action again with an error.
                RemoveRequests(typeof(ProfileConfigurationUpdateAction));
                var update = new ProfileConfigurationUpdateAction();
                Show(update, async () =>
                {
                    _actionCenter.RemoveRequest(update);
                    await profileConfiguration.ApplyProfileConfiguration();
                });
                break;
            case TokenRenewalConsumable tokenRenewal:
                StartTokenRenewal(tokenRenewal);
                break;
            case RenewalMfaConsumable renewalMfa:
                // Awaited, so ConsumeAsync returns only after the controller has answered the seed
                // request and the action is shown.
                await StartRenewalMfaAsync(renewalMfa);
                break;
            default:
                // A null consumable also lands here and logs an empty type name, because the
                // null-conditional yields null.
                Log.Warn($"Nothing to show for '{consumable?.GetType().Name}'.");
                break;
        }
    }

    /// <summary>
    /// The controller logic's outcome of a renewal the user answered: null = renewed (the renewal action goes),
    /// an error = shown on the renewal action, which waits for the user again.
    /// </summary>
    public void TokenRenewalResult(ErrorMessage errorMessage)
    {
        // Acts on every pending renewal action, and does nothing when none is pending. The
        // constructor calls this with null on each claims token update, so any new token removes
        // all pending renewal actions.
        foreach (var action in _actionCenter.GetPendingConsumerActions().OfType<TokenRenewalAction>())
        {
            if (errorMessage == null)
            {
                _actionCenter.RemoveRequest(action);
            }
            else
            {
                // The action is not removed; it is shown again with the error so that the user can
                // answer anew.
                action.ErrorMessage = errorMessage;
                _actionCenter.RequestNewInput(action);
            }
        }
    }

    /// <summary>
    /// Removes every pending action of that type (or a subtype); running OTP checks stop.
    /// </summary>
    public void RemoveRequests(Type actionType)
    {
        // IsInstanceOfType also matches subclasses, so typeof(OtpAction) takes out remedy OTPs and
        // renewal MFA alike. A running OTP check is stopped before its action is removed.
        foreach (var action in _actionCenter.GetPendingConsumerActions().Where(actionType.IsInstanceOfType))
        {
            (action as OtpAction)?.StopTask();
            _actionCenter.RemoveRequest(action);
        }
    }

    /// <summary>
    /// Stops the browser sign-in listener (end of the session).
    /// </summary>
    public void CleanUp()
    {
        // Set to null afterwards, so the next CreateProviderHandler builds a fresh handler.
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    #region Gateway remedies (IRemedyConsumer)

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage message)
    {
        // Without a gateway action identifier each message gets a unique id, so IsPending never
        // treats two such notices as duplicates.
        var action = new DisplayMessageAction(message.ActionIdentifier ?? Guid.NewGuid().ToString(), message.Message,
            message.GroupId);
        Show(action, DoneOnSubmit(action));
        return Task.CompletedTask;
    }

    public async Task HandleOtpAsync(RemedyOtp otp)
    {
        var remedyProperties = otp.RemedyProperties;
        var action = new OtpAction(remedyProperties.Id, otp.Message, remedyProperties, otp.GroupId);
        // An OTP action with this id is already pending. Show re-requests it without fetching a
        // new seed or wiring a new answer, so the earlier seed stays in use.
        if (IsPending(action))
        {
            Show(action, null);
            return;
        }

        // A null seed, where the controller gave none, leaves the action asking for a typed code,
        // because CreateOtpAsync then falls to its default branch.
        action.ApplySeed(await InitializeOtpSeedAsync(remedyProperties));
        Show(action, () => AnswerOtpAsync(action));
    }

    public Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
    {
        var remedyProperties = enterPassword.RemedyProperties;
        // Order matters: a certificate that needs a PIN must match before the plain certificate
        // case. Any provider that is neither credential nor certificate is treated as external
        // sign-in and reads IdentityProvider.Name.
        UiUserAction action = IdentityProvider switch
        {
            CredentialProvider => new EnterPasswordCredentialsAction(remedyProperties, enterPassword.Message),
            CertificateProvider { SecureCertificate: { } certificate } certificateProvider
                when CertificateProvider.NeedsPin(certificate) =>
                new EnterPasswordCertificatePinAction(remedyProperties, enterPassword.Message,
                    pin => certificateProvider.CreateSignedData(pin)),
            CertificateProvider certificateProvider => new EnterPasswordCertificateAction(remedyProperties,
                enterPassword.Message, () => certificateProvider.CreateSignedData()),
            _ => new EnterPasswordExternalAction(remedyProperties, enterPassword.Message, IdentityProvider.Name)
        };
        // The group is added after construction; an empty or null GroupId adds nothing.
        if (!string.IsNullOrEmpty(enterPassword.GroupId))
        {
            action.GroupIds.Add(enterPassword.GroupId);
        }

        Show(action, () => AnswerEnterPasswordAsync(action));
        return Task.CompletedTask;
    }

    public Task HandleReasonAsync(RemedyReason reason)
    {
        var action = new ReasonAction(reason.RemedyProperties, reason.Message, reason.GroupId);
        Show(action, async () =>
        {
            // A blank or whitespace-only reason is rejected locally and never reaches the
            // controller.
            if (string.IsNullOrWhiteSpace(action.Reason))
            {
                Retry(action, new ErrorMessage("Enter a reason."));
                return;
            }

            // The reason goes to the controller like an OTP.
            await _remedyActionHandler.ValidateOtpAsync(IdentityProvider,
                new OtpRequestInformation(action.RemedyProperties, action.Reason), () => false);
            // Reached only if the check returns normally; an ErrorMessageException from it goes to
            // Run, which keeps the action with the error. The cancel function always returns
            // false, so Cancel does not interrupt this check.
            Done(action);
        });
        return Task.CompletedTask;
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        // The fixed id makes each new expiry warning replace the previous one through Notify.
        Notify(TokenRenewalNotificationId,
            $"Your session expires in {Minutes(tokenRenewal.TimeLeft)}. Sign in again to keep your access.");
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        // An empty reason adds nothing; a reason such as "policy" becomes " (policy)" inside the
        // sentence.
        var reason = string.IsNullOrEmpty(tokenRevocation.Reason) ? "" : $" ({tokenRevocation.Reason})";
        Notify(TokenRevocationId,
            $"Your access has been revoked{reason} and ends in {Minutes(tokenRevocation.TimeLeft)}.");
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        // Same pattern as the revocation text, except with a colon: "policy" becomes ": policy".
        var reason = string.IsNullOrEmpty(sessionRemoved.Reason) ? "" : $": {sessionRemoved.Reason}";
        Notify(SessionRemovedId, $"Your session has been removed by the gateway{reason}.");
    }

    public void UploadLogs(string id, string hostname, string zipPath)
    {
        _remedyActionHandler.UploadLogs(id, hostname, zipPath);
    }

    #endregion

    #region Answers

    private async Task AnswerOtpAsync(OtpAction action)
    {
        // Marks the check as running before the OTP is made, so that Cancel can stop it through
        // StopTask and action.Stopped reports that.
        action.StartTask();
        var otp = await CreateOtpAsync(action);
        // There is no OTP yet, for example an empty code, a FIDO2 PIN needed or a key error; the
        // action is shown again with whatever CreateOtpAsync set on it.
        if (otp == null)
        {
            _actionCenter.RequestNewInput(action);
            return;
        }

        // The seed decides the extra fields: a push sends its timeout and SendPassword, and a
        // RADIUS challenge sends its State and timeout. NoSeed, SecretOtp and a null seed send the
        // code alone.
        var info = action.Seed switch
        {
            PushOtp push => new OtpRequestInformation(action.RemedyProperties, otp, timeout: push.Timeout,
                sendPassword: push.SendPassword, push: true),
            FIDO2Otp => new OtpRequestInformation(action.RemedyProperties, otp, fido2: true),
            RadiusChallenge radius => new OtpRequestInformation(action.RemedyProperties, otp, radius.State,
                radius.Timeout),
            _ => new OtpRequestInformation(action.RemedyProperties, otp)
        };
        try
        {
            // The check is given action.Stopped as its cancel signal, so it sees a Cancel made
            // during the wait.
            await _remedyActionHandler.ValidateOtpAsync(IdentityProvider, info, () => action.Stopped);
        }
        catch (RadiusReinitializeException e)
        {
            // The controller wants a fresh RADIUS challenge, so a new seed replaces the old one.
            // The action waits again with the controller's message, or with LoginFailed when it
            // sent none.
            action.ApplySeed(await InitializeOtpSeedAsync(action.RemedyProperties));
            Retry(action, new ErrorMessage(e.ErrorMessage ?? DisplayMessages.LoginFailed));
            return;
        }
        finally
        {
            // Clears the push wait on every exit, whether the check succeeded, failed or was
            // retried.
            action.WaitingPush = false;
        }

        // A check stopped by Cancel leaves the action in place, since OnCancel has already put it
        // back to waiting.
        if (!action.Stopped)
        {
            Done(action);
        }
    }

    private Task AnswerEnterPasswordAsync(UiUserAction action)
    {
        switch (action)
        {
            case EnterPasswordCredentialsAction credentials:
                // The password is copied and then cleared on the action, so it is not kept there
                // after being sent.
                var password = credentials.Password;
                credentials.Password = null;
                ValidateEnterPassword(action, new EnterPasswordInfo(credentials.RemedyProperties, password: password));
                break;
            case EnterPasswordCertificateAction certificate:
                // A certificate without a PIN signs with no user input; the signed data is what
                // the controller checks.
                ValidateEnterPassword(action, new EnterPasswordInfo(certificate.RemedyProperties,
                    signedData: certificate.CreateSignedDataFunction()));
                break;
            case EnterPasswordCertificatePinAction certificatePin:
                // The PIN is cleared from the action before the signing call, so a retry needs it
                // typed again.
                var pin = certificatePin.Pin;
                certificatePin.Pin = null;
                ValidateEnterPassword(action, new EnterPasswordInfo(certificatePin.RemedyProperties,
                    signedData: certificatePin.CreateSignedDataFunction(pin)));
                break;
            case EnterPasswordExternalAction external:
                // Reuses the session's handler. A null handler fails with SamlFailed, which Run
                // shows on the action.
                var handler = CreateProviderHandler(IdentityProvider, false)
                              ?? throw new ErrorMessageException(DisplayMessages.SamlFailed);
                // Wrapped in Run so that failures of the token check also end as retries on the
                // action. RenewToken receives it as a callback, and when RenewToken returns true
                // it is run right away here.
                System.Action onInput = () => Run(action, () =>
                {
                    ValidateExternalToken(external);
                    return Task.CompletedTask;
                });
                if (handler.RenewToken(onInput, null, false, false))
                {
                    onInput();
                }
                break;
        }

        return Task.CompletedTask;
    }

    private void ValidateExternalToken(EnterPasswordExternalAction action)
    {
        // Only a SAML or an OIDC provider yields a token here; the other one stays null. The
        // provider's token is discarded before validation, whatever the outcome.
        var samlToken = (IdentityProvider as SamlProvider)?.Token;
        var idToken = (IdentityProvider as OidcProvider)?.IdToken;
        IdentityProvider.DiscardToken();
        // With neither token present, the action is retried with SamlFailed and the controller is
        // not asked.
        if (string.IsNullOrEmpty(samlToken) && string.IsNullOrEmpty(idToken))
        {
            Retry(action, new ErrorMessage(DisplayMessages.SamlFailed));
            return;
        }

        ValidateEnterPassword(action, new EnterPasswordInfo(action.RemedyProperties, samlToken: samlToken,
            idToken: idToken));
    }

    private void ValidateEnterPassword(UiUserAction action, EnterPasswordInfo info)
    {
        // The check is synchronous; on false the handler's error message is shown and the action
        // waits again.
        if (_remedyActionHandler.ValidateEnterPassword(info, out var errorMessage))
        {
            Done(action);
        }
        else
        {
            Retry(action, errorMessage);
        }
    }

    private void StartTokenRenewal(TokenRenewalConsumable tokenRenewal)
    {
        const string expired = "Your session has expired.";
        // Chooses the type string and message with the same provider order as password remedies: a
        // certificate needing a PIN before a plain certificate, and anything else treated as
        // external.
        var (type, message) = IdentityProvider switch
        {
            CredentialProvider => ("renewCredentials", $"{expired} Enter your password to renew it."),
            CertificateProvider { SecureCertificate: { } certificate } when CertificateProvider.NeedsPin(certificate) =>
                ("renewCertificatePin", $"{expired} Enter the PIN of your certificate to renew it."),
            CertificateProvider => ("renewCertificate", $"{expired} Confirm to renew it with your certificate."),
            _ => ("renewExternal", $"{expired} Sign in with {IdentityProvider.Name} to renew it.")
        };
        // A renewal asked for again after the user answered means the answer was not accepted.
        var answered = _actionCenter.GetPendingConsumerActions().OfType<TokenRenewalAction>()
            .Any(pending => pending.State == ActionState.Submitted);
        // Must come after answered is computed, because it removes the submitted action that
        // answered looks for; afterwards at most this new renewal action is pending.
        RemoveRequests(typeof(TokenRenewalAction));
        var action = new TokenRenewalAction(type, message);
        if (answered)
        {
            // The new action opens with LoginFailed so that the user sees the earlier answer did
            // not go through.
            action.ErrorMessage = new ErrorMessage(DisplayMessages.LoginFailed);
        }

        // Each action captures its own consumable's callback, so a newer renewal answers with the
        // newer callback.
        Show(action, () =>
        {
            AnswerTokenRenewal(action, tokenRenewal.AuthenticationExpiredAction);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Gives the provider what it needs for a new claims token, then lets the controller logic authenticate
    /// (authenticated); the result comes back through TokenRenewalResult.
    /// </summary>
    private void AnswerTokenRenewal(TokenRenewalAction action, System.Action authenticated)
    {
        // The error from a previous attempt is cleared before the new answer is checked.
        action.RemoveErrorMessage();
        switch (IdentityProvider)
        {
            case CredentialProvider credentialProvider:
                // An empty password is rejected here, and authenticated is not called.
                if (string.IsNullOrEmpty(action.Password))
                {
                    Retry(action, new ErrorMessage(DisplayMessages.InvalidPassword));
                    return;
                }

                // Keeps the stored username, which is null when no credentials were set, and
                // replaces only the password, then clears it from the action.
                credentialProvider.Credentials =
                    new Credentials(credentialProvider.Credentials?.Username, action.Password);
                action.Password = null;
                authenticated();
                break;
            case CertificateProvider certificateProvider:
                // The PIN is applied only when one was typed and a certificate is loaded.
                // authenticated runs either way, so a certificate without a PIN renews on
                // confirmation alone.
                if (!string.IsNullOrEmpty(action.Pin) && certificateProvider.SecureCertificate != null)
                {
                    // NetworkCredential turns the plain PIN string into a SecureString for the
                    // certificate.
                    certificateProvider.SecureCertificate.Pin = new NetworkCredential(string.Empty, action.Pin).SecurePassword;
                }

                action.Pin = null;
                authenticated();
                break;
            default:
                // Same external path as password remedies: a null handler fails with SamlFailed,
                // and true from RenewToken runs authenticated at once.
                var handler = CreateProviderHandler(IdentityProvider, false)
                              ?? throw new ErrorMessageException(DisplayMessages.SamlFailed);
                if (handler.RenewToken(authenticated, null, false, false))
                {
                    authenticated();
                }
                break;
        }
    }

    private async Task StartRenewalMfaAsync(RenewalMfaConsumable renewalMfa)
    {
        IOtpSeed seed;
        try
        {
            // The seed call blocks, so it runs on the thread pool. Only ErrorMessageException and
            // CertificateInvalidException end the renewal through FatalError; any other exception
            // reaches the caller of ConsumeAsync.
            seed = await Task.Run(() => _controllerApi.InitializeOnBoardingOtpSeed(IdentityProvider));
        }
        catch (Exception e) when (e is ErrorMessageException or CertificateInvalidException)
        {
            Log.Warn($"The second factor for the renewal could not be set up: {e.Message}");
            renewalMfa.FatalError();
            return;
        }

        // Every pending OTP action is removed, remedy OTPs included, before the renewal MFA action
        // is shown.
        RemoveRequests(typeof(OtpAction));
        // It has no remedy properties because the code goes to the controller's onboarding OTP
        // check rather than through a remedy.
        var action = new OtpAction(RenewalMfaId, renewalMfa.MfaMessage, null);
        action.ApplySeed(seed);
        Show(action, () => AnswerRenewalMfaAsync(action, renewalMfa));
    }

    private async Task AnswerRenewalMfaAsync(OtpAction action, RenewalMfaConsumable renewalMfa)
    {
        action.StartTask();
        var otp = await CreateOtpAsync(action);
        if (otp == null)
        {
            _actionCenter.RequestNewInput(action);
            return;
        }

        PostAuthenticationResponse response;
        try
        {
            // The response carries the new claims token; action.Stopped is handed in as the cancel
            // signal.
            response = await _controllerApi.ValidateOnBoardingOtpAsync(IdentityProvider, action.Seed, otp,
                () => action.Stopped);
        }
        catch (OnBoardingLoginException)
        {
            // The first authentication step has expired, so the action goes and
            // AuthenticationExpired lets the controller logic authenticate again.
            Done(action);
            renewalMfa.AuthenticationExpired();
            return;
        }
        catch (RadiusReinitializeException e)
        {
            // The new seed is fetched like the first one. An exception here is not caught by this
            // method, so it reaches Run, which shows an error on the action.
            action.ApplySeed(await Task.Run(() => _controllerApi.InitializeOnBoardingOtpSeed(IdentityProvider)));
            Retry(action, new ErrorMessage(e.ErrorMessage ?? DisplayMessages.LoginFailed));
            return;
        }
        catch (Exception e) when (e is IOException or HttpException or CertificateInvalidException)
        {
            // Network, HTTP and certificate failures mean the controller cannot be reached: the
            // action goes and CollectiveFailover runs.
            Log.Warn($"The second factor for the renewal could not be checked: {e.Message}");
            Done(action);
            renewalMfa.CollectiveFailover();
            return;
        }
        catch (Exception e) when (e is not ErrorMessageException)
        {
            // Any other exception except ErrorMessageException ends with FatalError. An
            // ErrorMessageException is left to Run, which shows it on the action for another try.
            Log.Error($"The second factor for the renewal failed: {e}");
            Done(action);
            renewalMfa.FatalError();
            return;
        }
        finally
        {
            action.WaitingPush = false;
        }

        // A null response or a Cancel during the check leaves the action for the user, and no
        // callback runs.
        if (response == null || action.Stopped)
        {
            return;
        }

        // The action is removed before the new token is handed on, which ends the MFA with exactly
        // this one callback.
        Done(action);
        renewalMfa.NewClaimsToken(response);
    }

    /// <summary>
    /// The OTP to send for the action's seed: the typed code, "push", or the FIDO2 key's answer. Null (with the
    /// action telling why) when there is nothing to send yet.
    /// </summary>
    private async Task<string> CreateOtpAsync(OtpAction action)
    {
        switch (action.Seed)
        {
            // A push has nothing to type: the action is shown in its waiting state and "push" is
            // returned at once, never null.
            case PushOtp:
                action.WaitingPush = true;
                _actionCenter.RequestNewInput(action);
                return PushOtp.PushOtpValue;
            // The FIDO2 key call blocks, so it runs on the thread pool; its PIN need and error are
            // copied onto the action.
            case FIDO2Otp fido2Otp:
                // The PIN is taken and cleared before the key call, so a retry needs it entered
                // again.
                var pin = action.Fido2Pin;
                action.Fido2Pin = null;
                var (otp, pinRequired, error) = await Task.Run(() => fido2Otp.CreateOtp(pin));
                action.FIDO2PinRequired = pinRequired;
                // Overwrites any earlier error, with null when the key answered.
                action.ErrorMessage = error;
                return otp;
            default:
                var code = action.Otp;
                // The typed code is cleared on the action whether or not it is empty.
                action.Otp = null;
                if (string.IsNullOrEmpty(code))
                {
                    action.ErrorMessage = new ErrorMessage("Enter the code.");
                    return null;
                }

                return code;
        }
    }

    private async Task<IOtpSeed> InitializeOtpSeedAsync(RemedyProperties remedyProperties)
    {
        // A false result from the handler becomes a null seed, whatever otpSeed holds.
        var seed = await Task.Run(() =>
            _remedyActionHandler.InitializeOtpSeed(IdentityProvider, remedyProperties.ProviderId, out var otpSeed)
                ? otpSeed
                : null);
        if (seed == null)
        {
            Log.Info($"No OTP seed for '{remedyProperties.ClaimSuffix}': asking for a code.");
        }

        return seed;
    }

    #endregion

    #region Showing actions

    private void ShowMessageOfTheDay(MotdConsumable motd)
    {
        // Skipped only when something was confirmed before and it matches this collective and
        // text; with nothing confirmed yet the message is shown.
        if (_settingsManager.ConfirmedMessageOfTheDay != null &&
            _settingsManager.IsConfirmedMessageOfTheDay(motd.Collective, motd.MessageOfTheDay))
        {
            Log.Debug("Message of the day already confirmed.");
            return;
        }

        // Confirmed through ActionCenter.ConfirmMessageOfTheDay (respondMotd).
        RemoveRequests(typeof(MessageOfTheDayAction));
        // Not passed through Show, so no Submit or Cancel handler is wired for this action.
        _actionCenter.RequestNewInput(new MessageOfTheDayAction(motd.Collective, motd.MessageOfTheDay));
    }

    /// <summary>
    /// Puts the action into the ActionCenter; its Submit runs answer (off the caller's thread), Cancel takes the
    /// user back (a running check stops, the action waits again). An ungrouped action of the same kind and id
    /// that is still pending is kept instead; a grouped one is merged into it by the ActionCenter.
    /// </summary>
    private void Show(UiUserAction action, Func<Task> answer)
    {
        // A pending duplicate is re-requested rather than wired again. A grouped action goes in as
        // the new object and an ungrouped one as the existing object, and the new action's answer
        // is never attached.
        if (IsPending(action))
        {
            _actionCenter.RequestNewInput(action.GroupIds.Count > 0 ? action : _actionCenter.GetUserActionFromId(action.Id));
            return;
        }

        // Each action is wired once; Submit passes the answer to Run, which returns at once.
        action.OnUserInput += () => Run(action, answer);
        // Cancel does not remove the action: it stops a running OTP check, deactivates the action,
        // clears its error and shows it again as pending.
        action.OnCancel += () =>
        {
            (action as OtpAction)?.StopTask();
            action.Deactivate();
            action.RemoveErrorMessage();
            _actionCenter.RequestNewInput(action);
        };
        _actionCenter.RequestNewInput(action);
    }

    private bool IsPending(UiUserAction action)
    {
        // An action is a duplicate when another object with the same id is pending; a grouped
        // action matches on id alone, while an ungrouped one also needs the same concrete type.
        // For example, an ungrouped OtpAction and DisplayMessageAction both with id "x" are not
        // duplicates.
        var existing = _actionCenter.GetUserActionFromId(action.Id);
        return existing != null && existing != action &&
               (action.GroupIds.Count > 0 || existing.GetType() == action.GetType());
    }

    /// <summary>
    /// A notice replaces the previous one of the same id.
    /// </summary>
    private void Notify(string id, string message)
    {
        // The previous notice is removed first so that Show puts in the new text instead of
        // keeping the old action.
        if (_actionCenter.GetUserActionFromId(id) is { } previous)
        {
            _actionCenter.RemoveRequest(previous);
        }

        var action = new DisplayMessageAction(id, message, null);
        Show(action, DoneOnSubmit(action));
    }

    private void Run(UiUserAction action, Func<Task> answer)
    {
        // The task is not awaited; failures of answer are caught inside it and shown on the
        // action.
        _ = Task.Run(async () =>
        {
            try
            {
                // The previous error is cleared before each attempt.
                action.RemoveErrorMessage();
                await answer();
            }
            catch (ErrorMessageException e)
            {
                // An ErrorMessageException carries a message for the user, while any other
                // exception is logged and shown as InternalError.
                Retry(action, e.ErrorMessage);
            }
            catch (Exception e)
            {
                Log.Error($"Answering '{action.Type}' failed: {e}");
                Retry(action, new ErrorMessage(DisplayMessages.InternalError));
            }
        });
    }

    private void Retry(UiUserAction action, ErrorMessage errorMessage)
    {
        // The action stays pending with the error, and the next Submit runs its answer again.
        action.ErrorMessage = errorMessage;
        _actionCenter.RequestNewInput(action);
    }

    private void Done(UiUserAction action)
    {
        _actionCenter.RemoveRequest(action);
    }

    private Func<Task> DoneOnSubmit(UiUserAction action)
    {
        return () =>
        {
            Done(action);
            return Task.CompletedTask;
        };
    }

    private static string Minutes(int seconds)
    {
        // Rounds up with a minimum of one: 0 or 30 seconds give "1 minute", and 61 or 120 give "2
        // minutes".
        var minutes = Math.Max(1, (seconds + 59) / 60);
        return minutes == 1 ? "1 minute" : $"{minutes} minutes";
    }

    #endregion
}
