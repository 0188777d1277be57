/*
 * Parameterless callbacks for changes to the VPN certificate and to the CA certificate.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();

public delegate void CaCertificateInfoUpdated();
