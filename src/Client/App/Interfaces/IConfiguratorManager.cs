/*
 * Declares the configuration store for the controller URL, credentials, CA certificates and
 * authentication certificates. Implementations that don't override them ignore writes to
 * UseLocalComputerCertificateStore and return an empty list from GetLocalComputerCertificates.
 */
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    void ReloadConfiguration();
    bool UseLocalComputerCertificateStore { set { } }

    System.Uri ControllerUrl { get; set; }
    string PreferredAuthenticationCertificateName { get; set; }

    void RemoveControllerUrl();
    void RemoveProfilesControlledByAdminCollectives();
    void RemoveCredentials();
    void RemoveCaCert(string hostname);
    void RemoveAuthenticationCertificateName();

    void StoreCredentials(Credentials credentials);
    string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

    Credentials GetCredentials();
    SecureCertificate GetAuthenticationCert();
    List<SecureCertificate> GetLocalComputerCertificates() => [];
}
