/*
 * Owns at most one ControllerFetcher at a time and passes the REST calls through to it. Initialize
 * and ReinitializeFetcher dispose the old fetcher, record the URL and API version, and build a new
 * RestFetcher and ControllerFetcher. The new fetcher is stored only once its Connect returns; on
 * failure it is disposed and the exception is rethrown. Every forwarding member except
 * ResetConnection goes through the Fetcher property, which throws IOException while nothing is
 * connected, so callers can check IsInitialized first. GetCaCertificate alone builds its own
 * short-lived fetcher with no CA, for a controller not yet trusted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds the connection to one controller: on Initialize it builds a RestFetcher (trusting the
    /// controller's CA) and a ControllerFetcher over it, checks that the controller is reachable,
    /// and forwards the REST calls to it.
    /// </summary>
    public class ControllerCoreApi
    {
        private const int DefaultApiVersion = 1;

        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
        private readonly int _connectionTimeout;
        /// <summary>
        /// Initialize passes this value back in, so a version chosen by ReinitializeFetcher stays
        /// in use for later Initialize calls. CreateFetcher reads it, which is why it is set before
        /// building.
        /// </summary>
        private int _apiVersion = DefaultApiVersion;
        /// <summary>
        /// Null while not connected. It only ever holds a fetcher whose Connect returned without
        /// throwing.
        /// </summary>
        private ControllerFetcher _fetcher;

        /// <param name="overrideSrcIpProvider">Optional source address of the connections.</param>
        /// <param name="connectionTimeout">Seconds.</param>
        public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            _overrideSrcIpProvider = overrideSrcIpProvider;
            _connectionTimeout = connectionTimeout;
        }

        public bool IsInitialized => _fetcher != null;

        public ControllerUrl ControllerUrl { get; private set; }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, _apiVersion, caCertificate);
        }

        /// <summary>
        /// Replaces the connection. The URL is kept even when connecting fails (CA migration needs
        /// it); the API stays uninitialized then, and CertificateInvalidException / IOException
        /// reach the caller.
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
        {
            // The previous connection is disposed first. After any failure below, the API is left
            // uninitialized rather than still on the old fetcher.
            CleanUp();
            ControllerUrl = controllerUrl;
            // This must be set before CreateFetcher, which hands _apiVersion to the RestFetcher.
            _apiVersion = apiVersion;
            Log.Debug($"Connecting to controller '{controllerUrl}' (API version {apiVersion}).");
            var fetcher = CreateFetcher(controllerUrl, caCertificate);
            try
            {
                fetcher.Connect();
            }
            catch
            {
                // A fetcher that failed to connect is never stored, so nothing else would release
                // it. The exception is rethrown unchanged.
                fetcher.Dispose();
                throw;
            }

            _fetcher = fetcher;
        }

        public void CleanUp()
        {
            // The field is cleared before disposing. While Dispose runs, IsInitialized is already
            // false and Fetcher already throws, and a second CleanUp does nothing.
            var fetcher = _fetcher;
            _fetcher = null;
            fetcher?.Dispose();
        }

        /// <summary>
        /// Unlike the other calls, this one does nothing rather than throw when no fetcher is
        /// connected.
        /// </summary>
        public void ResetConnection() => _fetcher?.ResetConnection();

        public ProviderNameObject GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

        public ProviderNameObject GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
            IEnumerable<string> scriptsToDownload) => Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo,
            ClaimsToken claimsToken, string onBoardingCookie) =>
            Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken) =>
            Fetcher.Authorize(claimsToken, deviceClaimsToken);

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password) =>
            Fetcher.InitializeOtpSeed(claimsToken, providerId, password);

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
            Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken,
            DeviceInfo deviceInfo, string otp, string state, int timeout) =>
            Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, state, timeout);

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
            Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
            Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

        public void UploadLogs(ClaimsToken claimsToken, string zipPath, string id, string hostname) =>
            Fetcher.UploadLogs(claimsToken, zipPath, id, hostname);

        public string SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey) =>
            Fetcher.SignVpnCertificate(claimsToken, rsaPublicKey);

        /// <summary>
        /// Fetches the CA certificate of a controller not yet trusted: the server certificate is
        /// not checked here; the caller checks the CA's fingerprint.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // The fetcher is built with a null CA and Connect is never called on it. The using
            // disposes it whether the CA text is returned or the call throws, and the stored
            // _fetcher is untouched.
            using var fetcher = CreateFetcher(controllerUrl, null);
            return fetcher.GetCaCertificate();
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

        public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);

        /// <summary>
        /// When uninitialized this throws IOException, the same exception type a failed connect can
        /// raise, so callers can handle both alike.
        /// </summary>
        private ControllerFetcher Fetcher =>
            _fetcher ?? throw new IOException("The connection to the controller is not initialized.");

        private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string caCertificate)
        {
            // The RestFetcher gets the full URL, the CA text, the optional source-address
            // provider, the timeout in seconds and the current API version. The ControllerFetcher
            // gets only the host name.
            var restFetcher = new RestFetcher(controllerUrl.Url, caCertificate, _overrideSrcIpProvider,
                _connectionTimeout, _apiVersion);
            return new ControllerFetcher(restFetcher, controllerUrl.Url.Host);
        }
    }
}
