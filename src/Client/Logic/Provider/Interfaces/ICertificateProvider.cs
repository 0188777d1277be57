using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The CA and VPN client certificates of a session (Logic.Provider.CertificateProvider).
/// </summary>
public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    /// <summary>
    /// PEM.
    /// </summary>
    string CaCertificate { get; set; }

    /// <summary>
    /// base64 PKCS#12 (certificate and private key, no password).
    /// </summary>
    string VpnCertificate { get; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage,
        bool throwIfNotStoredInSystem);

    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

    void CleanLoginTokens();

    SpaConfig GetSpa(EntitlementToken entitlementToken);

    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    void RemoveClientCertificate(ControllerUrl controllerUrl);
}
