namespace Shared.Client.Logic.Provider.Interfaces;

public interface IVpnCertificateFetcher
{
    /// <summary>
    /// The PEM certificate the controller issues for the PEM public key, or null.
    /// </summary>
    string SignVpnCertificate(string rsaPublicKey);
}
