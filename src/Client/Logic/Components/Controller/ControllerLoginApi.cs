/*
 * Drives the client's login against a controller. InitializeController connects to a controller
 * URL, checks its CA certificate against fingerprints supplied by the caller and loads the named
 * identity provider. LoginAsync then fetches a claims token, entitlement tokens and a VPN
 * certificate, in that order, through the controller API. The controller URL and identity provider
 * held in fields are the shared state: IsOperationValid refuses login steps until they are set, so
 * InitializeController must run first, and CleanUp resets everything. Failures are logged and
 * turned into ErrorMessageException or IOErrorMessageException with a display message, and many of
 * them raise OnCollectiveFailoverTriggered.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
  public class ControllerLoginApi : IControllerLoginApi, IDisposable
  {
    /// <summary>
    /// Collaborators handed in by the constructor; the token provider and the certificate provider
    /// hold the login tokens that CleanLoginTokens wipes.
    /// </summary>
    private IControllerApi controllerApi;
    private ICertificateProvider certificateProvider;
    private ISecureStorage secureStorage;
    private ITokenProvider tokenProvider;
    private bool requireCaCertificateInSystemStorage;

    /// <summary>
    /// Set by SetNewController before any connection is tried, so it stays set even when that
    /// connection throws. CleanUp sets it back to null, and a null value makes IsOperationValid
    /// throw.
    /// </summary>
    private ControllerUrl _controllerUrl;
    /// <summary>
    /// Set by InitializeController from the controller's lookup, or replaced by LoginAsync with the
    /// provider in the login data; the OTP, entitlement and VPN steps require it.
    /// </summary>
    private IdentityProvider _identityProvider;
    /// <summary>
    /// Upper bound for both DNS probes in IsDnsResponsive, fixed at 2 seconds by the constructor.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout;

    public ControllerLoginApi(
      IControllerApi controllerApi,
      ICertificateProvider certificateProvider,
      ISecureStorage secureStorage,
      ITokenProvider tokenProvider,
      bool requireCaCertificateInSystemStorage)
    {
      this.controllerApi = controllerApi;
      this.certificateProvider = certificateProvider;
      this.secureStorage = secureStorage;
      this.tokenProvider = tokenProvider;
      this.requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
      _dnsResponseTimeout = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Raised by the login, OTP, provider-lookup, entitlement and VPN steps on many connection,
    /// HTTP, API-version and parsing failures. It is never raised by InitializeController, and not
    /// for rejected credentials, OTP redirects or cryptographic errors.
    /// </summary>
    public event Action OnCollectiveFailoverTriggered;

    /// <summary>
    /// Clears the claims token and authorization data on the token provider and the certificate
    /// provider's login tokens; called on each caught failure in LoginAsync and by CleanUp.
    /// </summary>
    private void CleanLoginTokens()
    {
      tokenProvider.ClaimsToken = null;
      tokenProvider.AuthorizationData = null;
      certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// Guard for login steps. By default only the controller URL must be set, since LoginAsync sets
    /// the identity provider itself; with checkAll the identity provider must be set too. Either
    /// missing value throws InvalidOperationException.
    /// </summary>
    private void IsOperationValid(bool checkAll = false)
    {
      if (_controllerUrl == null)
      {
        Log.Error("Login called without Controller URL.");
        throw new InvalidOperationException();
      }
      if (checkAll && _identityProvider == null)
      {
        Log.Error("Login called without Identity Provider.");
        throw new InvalidOperationException();
      }
    }

    public bool IsControllerInitialized()
    {
      // True only after InitializeController has succeeded and the controller API reports itself
      // initialized.
      return _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;
    }

    public void InitializeController(ControllerUrl controllerUrl, string caFingerprint,
      string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider,
      out string newCertificate, out string newCertificateFingerprint)
    {
      // Stays null unless a freshly retrieved certificate matches one of the given fingerprints.
      newCertificateFingerprint = null;
      SetNewController(controllerUrl, out newCertificate);
      // A non-empty certificate was retrieved during SetNewController and has to be pinned against
      // the fingerprints. A null one, as after a successful migration to the next CA, skips the
      // check.
      if (!String.IsNullOrEmpty(newCertificate))
      {
        // A retrieved certificate with no fingerprint to compare against is rejected rather than
        // accepted.
        if (string.IsNullOrEmpty(caFingerprint))
        {
          Log.Warn(
            "No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
          throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        // Lowercase SHA-256 thumbprint; CheckFingerprints compares case-insensitively, so
        // fingerprints given in uppercase still match.
        string caFingerprintOnController = newCertificate.GetSha256ThumbprintLower();
        if (!CheckFingerprints(caFingerprintOnController, caFingerprint, nextCaFingerprint,
              out newCertificateFingerprint))
        {
          newCertificateFingerprint = null;
          Log.Warn("CA fingerprint does not match the one from the URL. " +
                   $"URL: {caFingerprint}, Controller: {caFingerprintOnController}\n" +
                   $"Full Certificate: {newCertificate}");
          throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        Log.Info("CA fingerprint verified.");
      }

      // Runs only after the certificate check passed; the provider is both stored in the field and
      // returned to the caller.
      identityProvider = FetchIdentityProvider(identityProviderName);
      Log.Info($"Identity Provider {identityProviderName} found.");
      _identityProvider = identityProvider;
    }

    /// <summary>
    /// Accepts the controller thumbprint if it matches the current fingerprint, otherwise if it
    /// matches a non-empty next fingerprint, and reports which one matched. Example: controller
    /// 'ab12' with current 'AB12' gives true and 'AB12'. Controller 'ab12' with current 'cd34' and
    /// next 'ab12' gives true and 'ab12'. With next empty it gives false.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint,
      string nextCaFingerprint,
      out string matchingFingerprint)
    {
      if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
      {
        matchingFingerprint = caFingerprint;
        return true;
      }
      matchingFingerprint = nextCaFingerprint;
      return !string.IsNullOrEmpty(nextCaFingerprint) &&
             caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Stores the URL, retrieves the CA certificate, then initializes the controller API with the
    /// retrieved certificate or, when none was returned, the provider's existing CaCertificate.
    /// Every caught failure is mapped to an ErrorMessageException or IOErrorMessageException
    /// carrying a display message.
    /// </summary>
    private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
    {
      _controllerUrl = controllerUrl;
      Log.Debug($"HostInfo '{controllerUrl}'");
      try
      {
        newCertificate = certificateProvider.RetrieveCaCertificate(
          controllerUrl,
          controllerApi,
          secureStorage,
          requireCaCertificateInSystemStorage);

        try
        {
          controllerApi.Initialize(controllerUrl, newCertificate ?? certificateProvider.CaCertificate);
        }
        catch (CertificateInvalidException e)
        {
          // An invalid CA is tolerated only if the controller API can switch to the next CA
          // certificate. newCertificate is cleared so InitializeController does not pin the
          // certificate that was rejected.
          newCertificate = null;
          if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
          {
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
          }
        }
      }
      catch (ApiVersionIncompatibleException e)
      {
        newCertificate = null;
        Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
        throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
      }
      catch (CertificateInvalidException e)
      {
        Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
      }
      catch (HttpException e)
      {
        // A status below 500 means the server answered but refused, so the URL is reported as not
        // a controller. For example, 404 gives NotAController and 503 gives InternalError.
        if (e.StatusCode < 500)
        {
          Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
          throw new ErrorMessageException(DisplayMessages.NotAController);
        }
        Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                  $" Reason: (HTTP {e.StatusCode}) {e.Message}");
        throw new ErrorMessageException(DisplayMessages.InternalError);
      }
      catch (IOException e)
      {
        Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
        throw new IOErrorMessageException(e.Message);
      }
    }

    /// <summary>
    /// Asks the controller for the named provider and builds the default provider object from the
    /// contract; a null answer means the name is unknown there.
    /// </summary>
    private IdentityProvider FetchIdentityProvider(string identityProviderName)
    {
      try
      {
        var providerNameObject = controllerApi.FetchIdentityProviderByName(identityProviderName);
        if (providerNameObject == null)
        {
          Log.Info($"Identity Provider {identityProviderName} could not be found.");
          throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        return IdentityProvider.CreateDefaultProviderFromContract(providerNameObject);
      }
      catch (HttpException e)
      {
        if (e.StatusCode < 500)
        {
          Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
          throw new ErrorMessageException(DisplayMessages.NotAController);
        }

        Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                  $" Reason: (HTTP {e.StatusCode}) {e.Message}");
        throw new ErrorMessageException(DisplayMessages.InternalError);
      }
    }


    /// <summary>
    /// Requires a controller URL, adopts the login data's identity provider, then runs the claims
    /// token, entitlement token and VPN certificate steps in that order. For each exception type
    /// caught here, the tokens obtained so far are cleared before rethrowing, so a failed attempt
    /// leaves no partial login. OnBoardingOtpException is passed up so the caller can collect an
    /// OTP and continue with LoginWithOnBoardingOtpAsync.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
      IsOperationValid();
      _identityProvider = loginData.IdentityProvider;
      Log.Info($"Logging in using '{_identityProvider.Name}'.");
      try
      {
        await LoginControllerAsync(loginData, displayMessages);

        RetrieveEntitlementToken(loginData);

        UpdateVpnToken();

        Log.Debug("Successfully retrieved all tokens during login.");
      }
      catch (NoEntitlementException)
      {
        CleanLoginTokens();
        throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
      }
      catch (ErrorMessageException)
      {
        Log.Debug("Failed to login.");
        CleanLoginTokens();
        throw;
      }
      catch (ApiVersionIncompatibleException e)
      {
        Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
        CleanLoginTokens();
        throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
      }
      catch (OnBoardingOtpException)
      {
        Log.Info("Two factor authentication required for on-boarding.");
        CleanLoginTokens();
        throw;
      }
      catch (CertificateInvalidException e)
      {
        Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
        CleanLoginTokens();
        throw new ErrorMessageException(e.Message);
      }
    }

    /// <summary>
    /// Second step of an on-boarding login. It validates the OTP against the seed held in the login
    /// data, using the stored identity provider, then fetches entitlement tokens and the VPN
    /// certificate. Unlike LoginAsync, failures here do not clear tokens, and most of them raise
    /// OnCollectiveFailoverTriggered before becoming an ErrorMessageException.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
    {
      IsOperationValid(true);
      try
      {
        var postAuthenticationResponse = await controllerApi.ValidateOnBoardingOtpAsync(
          _identityProvider,
          loginData.OnBoardingOtpSeed,
          otp,
          isCanceled).ConfigureAwait(false);
        if (postAuthenticationResponse == null)
        {
          // The user canceled the OTP: no tokens were set, so there is nothing to fetch with.
          return;
        }

        AddPasswordWarningUserActionIfNeeded(loginData, postAuthenticationResponse?.PasswordWarning);

        RetrieveEntitlementToken(loginData);

        UpdateVpnToken();

        Log.Debug("Successfully retrieved all tokens during login.");
      }
      catch (NoEntitlementException)
      {
        // NoEntitlementException is handled by the UI for SAML
        if (loginData.IdentityProvider is SamlProvider)
        {
          throw;
        }
        throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
      }
      catch (ApiVersionIncompatibleException e)
      {
        Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
      }
      catch (CertificateInvalidException e)
      {
        Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(e.Message);
      }
      catch (IOException e)
      {
        Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + e.Message);
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(e.Message);
      }
      catch (HttpException)
      {
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.InternalError);
      }
      catch (ArgumentException e)
      {
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator
          + " (" + e.Message + ")");
      }
      catch (FormatException e)
      {
        Log.Error($"JSON parsing error. {e}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
      }
    }

    /// <summary>
    /// Looks up a provider by name. On an invalid CA it switches to the next CA certificate and
    /// repeats the lookup once; a failure of that repeat is not handled by the clauses below,
    /// because catch clauses do not cover code inside a sibling catch block.
    /// </summary>
    public ProviderNameObject GetProviderDetails(string providerName)
    {
      try
      {
        Log.Info("Fetching provider details for '" + providerName + "'.");
        return controllerApi.FetchIdentityProviderByName(providerName);
      }
      catch (CertificateInvalidException e)
      {
        if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
        {
          throw new IOErrorMessageException(e.Message);
        }
        return controllerApi.FetchIdentityProviderByName(providerName);
      }
      catch (IOException e)
      {
        Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
      }
      catch (HttpException e)
      {
        Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.InternalError);
      }
    }

    /// <summary>
    /// Fetches the claims token for the login data's provider and records any password warning.
    /// Exceptions are sorted into a redirect passed up untouched, rejected credentials, on-boarding
    /// precondition errors, and failures that trigger failover.
    /// </summary>
    private async Task LoginControllerAsync([NotNull] LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
      Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
      // Drops any earlier login tokens on the certificate provider before authenticating anew.
      certificateProvider.CleanLoginTokens();
      try
      {
        var response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
        // A null response becomes ArgumentNullException, which the ArgumentException clause below
        // maps to the contact-your-administrator message and a failover.
        if (response == null)
        {
          throw new ArgumentNullException(nameof(response));
        }

        AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
      }
      catch (CertificateInvalidException e)
      {
        // Same next-CA retry as in GetProviderDetails. A rejection not caused by the CA, or a
        // failed migration, is rethrown unchanged.
        if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
        {
          throw;
        }
        var response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
        AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
      }
      //
      // redirect with OTP is NOT considered a failover because an auth to the same
      // controller will be expected after
      //
      catch (HttpSeeOtherException)
      {
        throw;
      }
      catch (HttpNotAcceptableException e)
      {
        // Converted so that LoginAsync reports it as an incompatible API version.
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ApiVersionIncompatibleException(e.Message, e);
      }
      catch (IOException e)
      {
        Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new IOErrorMessageException(e.Message);
      }
      catch (HttpUnauthorizedException)
      {
        Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
        // The stored provider, which LoginAsync took from this same login data, is told to discard
        // its token before the failure message is raised.
        _identityProvider.DiscardToken(true);
        throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
      }
      catch (HttpPreconditionFailedException ex)
      {
        // The response body carries the on-boarding error. OtpRequired turns it into
        // OnBoardingOtpException carrying the message and user name to show; any other on-boarding
        // error becomes a generic failure.
        OnBoardingRestErrorContract error = ex.Body.ToObject<OnBoardingRestErrorContract>();
        if (error.OtpRequired)
        {
          throw new OnBoardingOtpException
          {
            OtpMessage = error.OtpMessage,
            Username = error.Username
          };
        }

        Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + error.Message);
        throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
      }
      catch (HttpException e)
      {
        Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.InternalError);
      }
      catch (CryptographicException e)
      {
        // Cryptographic errors keep their own message and do not trigger failover.
        throw new ErrorMessageException(e.Message);
      }
      catch (ArgumentException e)
      {
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator
           + " (" + e.Message + ")");
      }
      catch (FormatException e)
      {
        Log.Error($"JSON parsing error. {e}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
      }
    }

    /// <summary>
    /// Queues a password warning for the UI as a consumable on the login data; when there is no
    /// warning, nothing is added.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning)
    {
      if (passwordWarning != null)
      {
        loginData.Consumables.Add(new PasswordWarningConsumable(
          passwordWarning.Message,
          passwordWarning.Expires));
      }
    }

    /// <summary>
    /// Requests entitlement tokens and copies the message of the day and the keep-me-signed-in
    /// setting into the login data. An empty token list throws NoEntitlementException, which the
    /// callers map to a message or pass on.
    /// </summary>
    private void RetrieveEntitlementToken(LoginData loginData)
    {
      IsOperationValid(true);
      try
      {
        Log.Info("Getting entitlement tokens for the first time.");
        AuthorizationData postLoginAuthorizationData = controllerApi.UpdateEntitlementTokens();

        if (postLoginAuthorizationData.Tokens.Count > 0)
        {
          Log.Debug("Successfully retrieved entitlement token(s) during login.");
          UpdateLoginData(loginData, postLoginAuthorizationData);
        }
        else
        {
          Log.Info("No entitlement token could be retrieved during login.");
          throw new NoEntitlementException();
        }
      }
      catch (IOException e)
      {
        Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed."
                  + $" Reason: {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new IOErrorMessageException(e.Message);
      }
      catch (HttpLicenseException e)
      {
        // The license limit gets its own message and keeps the HTTP status in the error.
        Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
      }
      catch (HttpException e)
      {
        Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected."
          + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(e.Message);
      }
      catch (FormatException e)
      {
        Log.Error($"JSON parsing error. {e}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
      }
      catch (InvalidClaimsTokenException e)
      {
        // Unlike the other clauses in this method, this one does not raise
        // OnCollectiveFailoverTriggered.
        Log.Warn("Claims token update failed: " + e.Message);
        throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
      }
    }

    /// <summary>
    /// A non-empty message of the day becomes a full-screen consumable tagged with the controller
    /// host. ForceKeepMeSignedIn is always overwritten, with null when the controller sends no
    /// client settings.
    /// </summary>
    private static void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
      if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
      {
        loginData.Consumables.Add(
          MotdConsumable.GetFullScreen(
            loginData.ControllerUrl.Url.Host,
            authorizationData.MessageOfTheDay)
        );
      }
      loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    /// <summary>
    /// Asks the controller API for a VPN certificate; a false result ends the login with
    /// LoginFailed.
    /// </summary>
    private void UpdateVpnToken()
    {
      IsOperationValid(true);
      try
      {
        Log.Info("Updating vpn certificate.");
        if (controllerApi.UpdateVpnCertificate())
        {
          Log.Debug("Successfully retrieved vpn certificate during login.");
        }
        else
        {
          Log.Info("Vpn certificate could not be retrieved during login.");
          throw new ErrorMessageException(DisplayMessages.LoginFailed);
        }
      }
      catch (IOException e)
      {
        Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed."
         + $" Reason: {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new IOErrorMessageException(e.Message);
      }
      catch (HttpException e)
      {
        Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected."
          + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
        OnCollectiveFailoverTriggered?.Invoke();
        throw new ErrorMessageException(e.Message);
      }
    }

    /// <summary>
    /// Uses whatever identity provider is stored at the time of the call.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed()
    {
      return controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
    }

    /// <summary>
    /// True on Android and iOS, where the host is resolved through Dns instead of a DnsClient
    /// query.
    /// </summary>
    private static bool IsMobile =>
      OperatingSystem.IsAndroid() ||
      OperatingSystem.IsIOS();

    /// <summary>
    /// Reports whether the controller host can be resolved within the 2-second timeout. On other
    /// platforms, an A-record query with caching off counts as success whenever QueryAsync returns,
    /// whatever the answer holds; any exception yields false.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
      if (IsMobile)
      {
        return await HandleMobileIsDnsResponsive();
      }

      try
      {
        var lookup = new LookupClient();

        var question = new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN);

        var options = new DnsQueryAndServerOptions
        {
          UseCache = false,
          Timeout = _dnsResponseTimeout
        };

        await lookup.QueryAsync(question, options);

        return true;
      }
      catch (Exception e)
      {
        Log.Debug("DNS lookup failed: " + e.Message);
      }
      return false;
    }

    /// <summary>
    /// Mobile variant. A missing host gives false; otherwise the system resolver must return at
    /// least one address before the token cancels the lookup after 2 seconds.
    /// </summary>
    private async Task<bool> HandleMobileIsDnsResponsive()
    {
      string host = _controllerUrl?.Url?.Host;
      if (string.IsNullOrWhiteSpace(host))
      {
        return false;
      }

      try
      {
        using var cts = new System.Threading.CancellationTokenSource(_dnsResponseTimeout);
        var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
        return addresses != null && addresses.Length > 0;
      }
      catch (Exception e)
      {
        Log.Debug($"DNS resolution failed for host '{host}': " + e.Message);
      }
      return false;
    }

    /// <summary>
    /// Resets to the uninitialized state. Tokens are cleared and the URL and provider are dropped,
    /// so IsControllerInitialized is false and login steps throw until InitializeController runs
    /// again; then the controller API is cleaned up.
    /// </summary>
    public void CleanUp()
    {
      CleanLoginTokens();
      _controllerUrl = null;
      _identityProvider = null;
      controllerApi.CleanUp();
    }

    /// <summary>
    /// Disposal does the same as CleanUp.
    /// </summary>
    public void Dispose()
    {
      CleanUp();
    }
  }
}
