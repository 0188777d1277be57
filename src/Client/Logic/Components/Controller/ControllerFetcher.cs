/*
 * Wraps an IRestFetcher to call a fixed set of Controller REST endpoints. Each client operation
 * becomes a "VERB:path" location string, an optional bearer header and a request contract, and the
 * response is mapped back to client types. Every JSON call goes through Request, which turns an
 * HTTP 406 into ControllerApiVersionIncompatibleException. Authentication responses pass through
 * RequestAuthenticationResponse, which removes device script checksums and runScript on-demand
 * claims unless a signed Verified DNS Names JWT lists the hostname given to the constructor. One
 * mutable flag, _oldController, records that POST OTP initialization was rejected, so later calls
 * on the same instance go straight to GET.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
  /// <summary>
  /// Holds no per-request state. Apart from _oldController, the instance only keeps the fetcher and
  /// the hostname it was built with.
  /// </summary>
  public class ControllerFetcher : IControllerFetcher
  {
    /// <summary>
    /// The hostname is never used to build request locations here. It is only compared against the
    /// names and SHA-256 hashes inside Verified DNS Names JWTs.
    /// </summary>
    public ControllerFetcher(IRestFetcher fetcher, string hostname)
    {
      this.fetcher = fetcher;
      this.hostname = hostname;
    }

    public void Connect() => fetcher.Connect();

    /// <summary>
    /// The null-conditional call lets Dispose run even when the instance was built with a null
    /// fetcher.
    /// </summary>
    public void Dispose() => fetcher?.Dispose();

    #region Logic

    /// <summary>
    /// claimsToken is dereferenced, so it must not be null. A device claims token, when given, is
    /// converted by TokenParser and sent alongside it in UntrustedClaimsToken.
    /// </summary>
    private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken,
      DeviceClaimsToken deviceClaimsToken = null)
    {
      AuthTokenContract authTokenContract;

      if (deviceClaimsToken != null)
      {
        authTokenContract = new AuthTokenContract
        {
          ClaimsToken = claimsToken.Token,
          UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
        };
      }
      else
      {
        authTokenContract = new AuthTokenContract
        {
          ClaimsToken = claimsToken.Token
        };
      }
      var header = new AuthorizationHeader { Authorization = CreateAuthorizationBearer(authTokenContract) };
      // Only the header length is logged, never the token. Base64 turns n JSON bytes into
      // 4*ceil(n/3) characters, so 100 bytes give 136 characters plus the 7-character "Bearer "
      // prefix, logging size=143.
      Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
      return header;
    }

    /// <summary>
    /// The bearer value is the whole contract serialized as UTF-8 JSON and Base64-encoded, not a
    /// bare token string.
    /// </summary>
    private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
    {
      var contract = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
      return "Bearer " + Convert.ToBase64String(contract);
    }

    // This method ensures that we catch the 406 and turn it into an
    // API version incompatibility exception.
    private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null,
      int extraTimeout = 0) where TOut : new()
    {
      // Only HttpNotAcceptableException is translated. Every other fetcher exception propagates
      // unchanged to the public methods, some of which catch specific ones.
      try
      {
        return fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
      }
      catch (HttpNotAcceptableException e)
      {
        // The 406 body is parsed into an error contract and carried on the new exception, with the
        // original kept as the inner exception.
        var errorContract = NotAcceptableRestErrorContract.FromBody(e.Body);
        throw new ControllerApiVersionIncompatibleException(e.Message, e, errorContract);
      }
    }

    public void ResetConnection() => fetcher.ResetConnection();

    /// <summary>
    /// Verify and parse a serialized Verified DNS Names JWT.
    /// If the signature is not valid, try with the test key.
    /// </summary>
    /// <param name="jwt">JWT to verify.</param>
    /// <returns>Verified DNS Names contract if the signature was verified. Null otherwise.</returns>
    private static (VerifiedDnsNamesContract, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
    {
      // The first key is tried first, and success with it returns false as the second tuple item.
      const string publicKey = "-----BEGIN PUBLIC KEY-----\n" +
                               "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
                               "ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
                               "sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
                               "j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
                               "LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
                               "7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
                               "Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
                               "h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
                               "d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
                               "h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
                               "Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
                               "F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
                               "-----END PUBLIC KEY-----";

      // A JWT verified only by this second key returns true as the second item. The caller uses
      // that flag to apply the 7-day limit.
      const string testPublicKey = "-----BEGIN PUBLIC KEY-----\n" +
                                   "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\n" +
                                   "e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n" +
                                   "9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\n" +
                                   "jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\n" +
                                   "vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\n" +
                                   "UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n" +
                                   "4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\n" +
                                   "I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\n" +
                                   "vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n" +
                                   "+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\n" +
                                   "uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\n" +
                                   "MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n" +
                                   "-----END PUBLIC KEY-----";

      // The outer handler catches a FormatException from either parse attempt. A
      // CryptographicException from the first key triggers the second attempt, and one from the
      // second attempt is logged and swallowed. Any other exception type propagates to the caller.
      try
      {
        try
        {
          var verifiedDnsNamesContract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, publicKey);
          return (verifiedDnsNamesContract, false);
        }
        catch (CryptographicException e)
        {
          try
          {
            Log.Warn(
              $"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test key.");
            var verifiedDnsNamesContract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, testPublicKey);
            return (verifiedDnsNamesContract, true);
          }
          catch (CryptographicException)
          {
            Log.Warn(
              $"Failed to verify Verified DNS Names JWT with the test key as well. {e.Message}. Ignoring it.");
          }
        }
      }
      catch (FormatException e)
      {
        Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
      }

      // Every rejected JWT ends here. The flag is false, but callers must test the contract for
      // null before reading it.
      return (null, false);
    }

    /// <summary>
    /// Verifies a list of Veirifed DNS Names JWT's (retrieved from Controller) and checks that at least one of
    /// them contains the Controller Hostname and is not expired (fails if all JWT's are expired).
    /// Skips the test JWT if it's valid for more than 7 days.
    /// </summary>
    /// <param name="verifiedDnsNamesJwts">Verified DNS Names JWT's retrieved from Controller.</param>
    /// <returns>True if at least one list item contains the Controller Hostname. False otherwise.</returns>
    private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
    {
      // The hash is computed once per call. A JWT matches if it lists the hostname either in plain
      // form or as a hash in the format Crypto.ComputeSha256Hash produces.
      var hostnameSha256 = Crypto.ComputeSha256Hash(hostname);

      Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. " +
                $"Hostname: {hostname}, Hash: {hostnameSha256}");
      // The first JWT that passes all checks returns true, and invalid, expired or non-matching
      // ones are skipped. An empty list returns false.
      foreach (var jwt in verifiedDnsNamesJwts)
      {
        var validationResult = VerifyAndParseVerifiedDnsNamesJwt(jwt);
        var verifiedDnsNamesContract = validationResult.Item1;
        var isTestJwt = validationResult.Item2;

        if (verifiedDnsNamesContract != null)
        {
          Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNamesContract.Expiration}, " +
                    $"Names: {verifiedDnsNamesContract.Names.ToArrayString()}, " +
                    $"Hashes: {verifiedDnsNamesContract.Hashes.ToArrayString()}");

          // The expiry check runs before the test-key check, so the 7-day comparison below only
          // ever sees a positive remaining time.
          if (verifiedDnsNamesContract.Expiration < DateTime.UtcNow)
          {
            Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
          }
          else if (isTestJwt && (verifiedDnsNamesContract.Expiration - DateTime.UtcNow).TotalDays > 7.0)
          {
            Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
          }
          else if (verifiedDnsNamesContract.Names.Contains(hostname))
          {
            return true;
          }
          else if (verifiedDnsNamesContract.Hashes.Contains(hostnameSha256))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Always sends a POST. The script check only runs when at least one device script checksum is
    /// present; with zero checksums, onDemandClaims are returned as received.
    /// </summary>
    private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract,
      AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
    {
      var response = Request<AuthenticationResponseContract, TContract>("POST:" + location,
        authenticationContract, authorizationHeader, extraTimeout);
      // A claims token that fails to parse throws from here, before any filtering.
      var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
      var onDemandClaims = response.OnDemandClaims;
      var deviceScriptChecksums = response.DeviceScriptChecksums;

      if (deviceScriptChecksums.Count > 0)
      {
        // A response with checksums but no JWTs is treated the same as one whose JWTs all fail:
        // runScript claims are removed and the checksum list is emptied.
        if (response.VerifiedDnsNamesJwts.Count == 0)
        {
          // Filter out device script checksums and on-demand runScript events
          Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
          onDemandClaims = onDemandClaims
            .Where(claim => claim.Command != "runScript")
            .ToList();
          deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
        }
        else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
        {
          // Filter out device script checksums and on-demand runScript events
          Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
          onDemandClaims = onDemandClaims
            .Where(claim => claim.Command != "runScript")
            .ToList();
          deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
        }
      }

      // All remaining response fields are passed through unchanged. Only onDemandClaims and
      // deviceScriptChecksums may have been replaced above.
      return new AuthenticationData(claimsToken,
        onDemandClaims,
        deviceScriptChecksums,
        response.OnBoardingCookie,
        response.DnsServers,
        response.DnsSearchDomains,
        response.BlockLocalDnsRequests,
        response.EnforceWindowsNetworkProfileAsDomain,
        response.PasswordWarning,
        response.InactivityTimeoutMinutes,
        response.NetworkInactivityTimeoutEnabled);
    }

    /// <summary>
    /// The POST path sends the user password in the body. Once _oldController is set, calls take
    /// the GET path, which sends no password.
    /// </summary>
    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
    {
      if (_oldController)
      {
        return OldInitializeOtpSeed(claimsToken, providerId);
      }

      Log.Trace("[InitializeOtpSeed]");
      var header = CreateAuthorizationHeader(claimsToken);

      try
      {
        var response = Request<OtpInitializationResponseContract, object>(
          "POST:" + UriInitializeOtpSeedPost, new OtpInitializeRequestContract
          {
            UserPassword = password,
            ProviderId = providerId.ToString()
          }, header);
        return response.ToSeed();
      }
      catch (HttpNotAllowedException)
      {
        // The flag is set before the fallback runs, so later calls skip POST even if this GET
        // attempt throws. The flag lasts for the lifetime of the instance.
        _oldController = true;
        Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
        return OldInitializeOtpSeed(claimsToken, providerId);
      }
    }

    private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
    {
      Log.Trace("[InitializeOtpSeed]");
      var header = CreateAuthorizationHeader(claimsToken);
      // The provider id goes into the query string in the Guid's default string format.
      var uri = string.Format(UriInitializeOtpSeedGet, providerId);
      var response = Request<OtpInitializationResponseContract, object>("GET:" + uri, null, header);
      return response.ToSeed();
    }

    /// <summary>
    /// Sends a bearer header only when claimsToken differs from its default. The onboarding cookie
    /// overwrites whatever the provider placed in the contract.
    /// </summary>
    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo,
      ClaimsToken claimsToken, string onBoardingCookie)
    {
      Log.Debug($"Credentials '{provider}'");

      var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
      authenticationContract.OnBoardingCookie = onBoardingCookie;

      AuthorizationHeader authorizationHeader = null;

      if (claimsToken != default)
      {
        authorizationHeader = CreateAuthorizationHeader(claimsToken);
      }

      return RequestAuthenticationResponse(authenticationContract, authorizationHeader, UriAuthentication);
    }

    /// <summary>
    /// Sends a GET with no body. Only ClaimsToken is read from the response, and it does not go
    /// through the script filtering in RequestAuthenticationResponse.
    /// </summary>
    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
      Log.Debug("Refreshing ClaimsToken");
      var header = CreateAuthorizationHeader(claimsToken);
      var response = Request<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh,
        null, header);
      return TokenParser.ParseClaimsToken(response.ClaimsToken);
    }

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
      // This value is passed to the fetcher as extra time on top of its own timeout, in whatever
      // unit the fetcher uses.
      const int extraTimeout = 5; // Give response time

      try
      {
        var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
        var response =
          Request<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization, null, header,
            extraTimeout);
        return TokenParser.ParseAuthorizationData(response);
      }
      catch (ArgumentNullException)
      {
        Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
        throw;
      }
    }

    /// <summary>
    /// Sends no authorization header. The provider contract alone identifies the caller during
    /// onboarding.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
    {
      Log.Trace("[InitializeOnBoardingOtpSeed]");
      var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
      var response = Request<OtpInitializationResponseContract, LoginContract>(
        "POST:" + UriInitializeOnBoardingOtpSeed, authenticationContract);
      return response.ToSeed();
    }

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken,
      DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
    {
      Log.Trace("[OnBoardWithOtp]");
      var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
      // Replaces any OTP the provider put into the contract with the user's code and the RADIUS
      // state from the previous step.
      authenticationContract.Otp = new OnBoardingOtp
      {
        Otp = otp,
        State = onBoardingRadiusState
      };

      AuthorizationHeader authorizationHeader = null;

      if (claimsToken != default)
      {
        authorizationHeader = CreateAuthorizationHeader(claimsToken);
      }

      return RequestAuthenticationResponse(authenticationContract, authorizationHeader,
        UriOnBoardingOtpAuthentication, extraTimeout);
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
      Log.Debug($"'{info}'");
      var header = CreateAuthorizationHeader(claimsToken);

      OtpContract otpContract;
      // A non-empty State selects the RADIUS contract, which carries State in addition to the
      // common fields. info.RemedyProperties must be non-null in both branches.
      if (!string.IsNullOrEmpty(info.State))
      {
        otpContract = new RadiusOtpContract
        {
          ClaimSuffix = info.RemedyProperties.ClaimSuffix,
          Otp = info.Otp,
          ProviderId = info.RemedyProperties.ProviderId,
          State = info.State
        };
      }
      else
      {
        otpContract = new OtpContract
        {
          ClaimSuffix = info.RemedyProperties.ClaimSuffix,
          Otp = info.Otp,
          ProviderId = info.RemedyProperties.ProviderId
        };
      }

      // Only the claims token is returned. On-demand claims, scripts and DNS settings in the
      // response are discarded.
      return RequestAuthenticationResponse(otpContract, header, UriOtpAuthentication, info.Timeout).ClaimsToken;
    }

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
      Log.Debug($"'{info}'");
      var header = CreateAuthorizationHeader(claimsToken);

      var contract = new EnterPasswordContract
      {
        ClaimSuffix = info.RemedyProperties.ClaimSuffix,
        SamlResponse = info.SamlToken,
        IdToken = info.IdToken,
        SignedData = info.SignedData,
        Password = info.Password,
        ProviderId = info.RemedyProperties.ProviderId != default ? info.RemedyProperties.ProviderId.ToString() : null,
      };

      return RequestAuthenticationResponse(contract, header, UriEnterPassword).ClaimsToken;
    }

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
    {
      var header = CreateAuthorizationHeader(claimsToken);
      var data = new PublicKeyContract { PublicKey = publicKey };
      // The null-conditional yields null instead of throwing when the fetcher returns no contract.
      return Request<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate,
        data, header)?.Certificate;
    }

    public string GetCaCertificate()
    {
      Log.Debug("Retrieve CaCertificate");
      // Sends no authorization header, so the CA certificate is requested without a claims token.
      return Request<CertificateContract, object>("GET:" + UriCaCertificate, null)?.Certificate;
    }

    public string GetNextCaCertificate(ClaimsToken claimsToken)
    {
      Log.Debug("Retrieve next CaCertificate");
      var header = CreateAuthorizationHeader(claimsToken);
      return Request<CertificateContract, object>("GET:" + UriNextCaCertificate, null, header)?.Certificate;
    }

    public ProviderNameObject GetProviderByName(string name)
    {
      try
      {
        // Uri.EscapeDataString keeps the name inside a single path segment, so "a b" becomes
        // "a%20b" and "/" becomes "%2F". A 404 means no such provider and returns null.
        return Request<ProviderNameObject, object>("GET:" + UriProviderNames + Uri.EscapeDataString(name), null);
      }
      catch (HttpNotFoundException)
      {
        return null;
      }
    }

    public ProviderNameObject GetProviderById(Guid id)
    {
      try
      {
        // Unlike the by-name lookup, an IOException also returns null. Other exceptions, including
        // the 406 version exception, still propagate.
        return Request<ProviderNameObject, object>("GET:" + UriProviderNamesId + Uri.EscapeDataString(id.ToString()),
          null);
      }
      catch (Exception e) when (e is HttpNotFoundException or IOException)
      {
        return null;
      }
    }

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
      IEnumerable<string> scriptsToDownload)
    {
      Log.Debug("Downloading scripts");
      var header = CreateAuthorizationHeader(claimsToken);
      // Each name is form-encoded and repeated as its own parameter, so ["a b", "c"] becomes
      // "?name=a+b&name=c". An empty sequence still produces "?name=" with an empty value.
      var deviceScriptFilesContract =
        Request<DeviceScriptFilesContract, object>(
          "GET:" + UriDeviceScriptsDownload + "?name=" + string.Join("&name=",
            scriptsToDownload.Select(WebUtility.UrlEncode)), null, header);
      return deviceScriptFilesContract.Data;
    }

    public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
    {
      Log.Debug("Uploading logs");
      var header = CreateAuthorizationHeader(claimsToken);
      // id and controllerHostname are inserted into the template as given. The upload goes
      // straight to fetcher.Upload, without a verb prefix and outside Request, so a 406 here is
      // not translated.
      var location = string.Format(UriUploadLogs, id, controllerHostname);
      fetcher.Upload(location, filePath, header);
    }

    public void Logout(ClaimsToken claimsToken)
    {
      var header = CreateAuthorizationHeader(claimsToken);
      // The response body is ignored. Only exceptions signal failure.
      Request<object, object>("POST:" + UriLogout, null, header);
    }

    #endregion

    #region Const

    /// <summary>
    /// These are relative paths combined with a "GET:" or "POST:" prefix. UriInitializeOtpSeedGet
    /// and UriUploadLogs are string.Format templates.
    /// </summary>
    private const string UriAuthentication = "/authentication/";
    private const string UriAuthenticationRefresh = "/authentication/refresh-token";
    private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
    private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
    private const string UriOtpAuthentication = "/authentication/otp/";
    private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
    private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
    private const string UriAuthorization = "/authorization/";
    private const string UriEnterPassword = "/authentication/enter-password";
    private const string UriSignCertificate = "/certificate-authority/csr/client/";
    private const string UriCaCertificate = "/certificate-authority/ca/";
    private const string UriNextCaCertificate = "/certificate-authority/ca/next";
    private const string UriProviderNames = "/identity-providers/";
    private const string UriProviderNamesId = "/identity-providers/by-id/";
    private const string UriDeviceScriptsDownload = "/device-scripts/download";
    private const string UriUploadLogs = "/logs/{0}?hostname={1}";
    private const string UriLogout = "/authentication/logout/";

    #endregion Const

    /// <summary>
    /// Both fields are assigned once in the constructor and never changed afterwards.
    /// </summary>
    private IRestFetcher fetcher;
    private string hostname;

    /// <summary>
    /// Starts false and is set to true only by InitializeOtpSeed on an HTTP 405. Nothing resets it.
    /// </summary>
    private bool _oldController;
  }
}
