/*
 * Manages the client's CA certificate and VPN client certificate, preferring copies held in secure
 * storage and falling back to the controller through the fetcher interfaces. Setting CaCertificate
 * or VpnCertificate raises the matching update event. The VPN path reads the claims token's
 * distinguished name, generates a key pair, has the controller sign the public key, then builds
 * and stores the certificate. CertificationForceUpdate can force that path even when a certificate
 * is already stored.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage _secureStorage;
    private readonly ITokenProvider _tokenProvider;
    private readonly ISslProvider _sslProvider;
    private string? _caCertificate;
    private string? _vpnCertificate;

    public CertificateProvider(
        ISecureStorage secureStorage,
        ITokenProvider tokenProvider,
        ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    /// <summary>
    /// Uses a new SslProvider for key generation and certificate creation when none is supplied.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated? OnCaCertificateUpdated;

    public string? CaCertificate
    {
        get => _caCertificate;
        // Raises OnCaCertificateUpdated on every assignment, even when the value is unchanged or
        // null.
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public string? VpnCertificate
    {
        get => _vpnCertificate;

        // Only this class assigns the VPN certificate, and each assignment raises
        // OnVpnCertificateUpdated.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Returns null when the certificate came from storage, and returns the fetched certificate
    /// only when the controller supplied it. Either way CaCertificate is set.
    /// </summary>
    public string? RetrieveCaCertificate(
        ControllerUrl controllerUrl,
        ICaCertificateFetcher fetcher,
        ISecureStorage storage,
        bool throwIfNotStoredInSystem)
    {
        string? caCert = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);

        if (!string.IsNullOrEmpty(caCert))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = caCert;
            return null;
        }

        // When storage is required, a missing certificate aborts with an exception instead of
        // asking the controller.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    /// <summary>
    /// A not-found response means there is no next CA certificate and is only logged. Any other
    /// exception reaches the caller.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            var nextCert = fetcher.GetNextCaCertificate();
            Log.Info("Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCert);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Clears only the in-memory VPN certificate, which raises the update event. Stored copies are
    /// left in place.
    /// </summary>
    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spaConfig = new SpaConfig();
        // Without a SPA key the returned config stays at its defaults. The name falls back to the
        // site id when no key name is given.
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spaConfig;
    }

    public bool RetrieveVpnCertificate(
        IVpnCertificateFetcher fetcher,
        ISecureStorage storage,
        string storageName)
    {
        // Requires a claims token to be present, or this throws before anything else runs.
        var distinguishedName = _tokenProvider.ClaimsToken!.Info.DistinguishedName;

        var vpnCert = storage.FetchClientCertificate(storageName);

        // A stored certificate is reused unless a VPN certificate update is being forced.
        if (!string.IsNullOrEmpty(vpnCert) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = vpnCert;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        // This message is chosen from the in-memory certificate, not from the value just read from
        // storage.
        Log.Info(VpnCertificate == null
            ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
            : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");

        var newKeyPair = _sslProvider.GenerateKeyPair();

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(newKeyPair.PublicKey, out var signature, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // On signing failure, the value read from storage is restored, which may be null or
            // empty.
            VpnCertificate = vpnCert;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(signature);
        // Clears the force flag so the next call can reuse the stored certificate.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        Log.Info($"VPN certificate retrieved for {distinguishedName}.");

        VpnCertificate = _sslProvider.CreateCertificate(newKeyPair, signature);
        // Reading uses the storage argument, but writing goes to the injected secure storage.
        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        return true;
    }

    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        // A null signature from the controller is treated as failure.
        return vpnCertificate != null;
    }

    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token there is no distinguished name to build the storage name, so
        // nothing is removed.
        if (_tokenProvider.ClaimsToken == null)
        {
            return;
        }

        var certificateStorageName =
            ControllerCertificate.CreateCertificateStorageName(
                controllerUrl,
                _tokenProvider.ClaimsToken.Info.DistinguishedName);

        _secureStorage.RemoveClientCertificate(certificateStorageName);
    }
}
