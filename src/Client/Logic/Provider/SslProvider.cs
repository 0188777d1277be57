using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes the VPN certificate's RSA key pair and joins the controller-signed certificate with its
/// private key.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    public RsaKeyPair GenerateKeyPair()
    {
        return new RsaKeyPair(RSA.Create(KeySize));
    }

    /// <summary>
    /// The PEM certificate must be issued for the key pair's public key (CryptographicException
    /// otherwise). Returns base64 PKCS#12 without password.
    /// </summary>
    public string CreateCertificate(RsaKeyPair keyPair, string signature)
    {
        using (var certificate = X509Certificate2.CreateFromPem(signature))
        using (var withKey = certificate.CopyWithPrivateKey(keyPair.Key))
        {
            return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
        }
    }
}
