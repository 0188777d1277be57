namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    /// <summary>
    /// The signed certificate (PEM) with the key pair's private key, as base64 PKCS#12.
    /// </summary>
    string CreateCertificate(RsaKeyPair keyPair, string signature);
}
