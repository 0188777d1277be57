// Stand-in for the certificate authority a controller runs: one RSA CA (kept in DIR), the server
// certificates of the stand-in controller and gateway, and the VPN client certificates signed for the
// public keys the client posts.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Hosts;

public sealed class Pki
{
    public X509Certificate2 Ca { get; }
    public string CaPem => Ca.ExportCertificatePem();
    /// <summary>Lower-case hex SHA-256 of the CA certificate (DER).</summary>
    public string CaFingerprint => Convert.ToHexStringLower(SHA256.HashData(Ca.RawData));

    private Pki(X509Certificate2 ca) => Ca = ca;

    /// <summary>Loads DIR/ca.pem + DIR/ca.key.pem, or makes a new CA and saves both.</summary>
    public static Pki LoadOrCreate(string dir)
    {
        string certPath = Path.Combine(dir, "ca.pem"), keyPath = Path.Combine(dir, "ca.key.pem");
        if (File.Exists(certPath) && File.Exists(keyPath))
            return new Pki(X509Certificate2.CreateFromPemFile(certPath, keyPath));

        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Stand-in Controller CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllText(certPath, ca.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        return new Pki(ca);
    }

    /// <summary>A TLS server certificate for 127.0.0.1 and localhost, with its private key.</summary>
    public X509Certificate2 IssueServer(string commonName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = Sign(request, DateTimeOffset.UtcNow.AddYears(1));
        using var withKey = cert.CopyWithPrivateKey(key);
        // A PKCS#12 round trip gives a key that SslStream can use on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Signs a client certificate for the given public key (PEM or base64 DER, SPKI or PKCS#1).</summary>
    public string SignClient(string publicKey, string distinguishedName, TimeSpan validity)
    {
        using var key = RSA.Create();
        if (publicKey.Contains("-----BEGIN"))
            key.ImportFromPem(publicKey);
        else
        {
            var der = Convert.FromBase64String(publicKey.Trim());
            try { key.ImportSubjectPublicKeyInfo(der, out _); }
            catch (CryptographicException) { key.ImportRSAPublicKey(der, out _); }
        }
        var request = new CertificateRequest(new X500DistinguishedName(distinguishedName), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var cert = Sign(request, DateTimeOffset.UtcNow.Add(validity));
        return cert.ExportCertificatePem();
    }

    /// <summary>A user's sign-in certificate with its key, as PKCS#12 (password null = none).</summary>
    public byte[] IssueUserPkcs12(string username, string password)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={username}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var cert = Sign(request, DateTimeOffset.UtcNow.AddYears(1));
        using var withKey = cert.CopyWithPrivateKey(key);
        return withKey.Export(X509ContentType.Pkcs12, password);
    }

    private X509Certificate2 Sign(CertificateRequest request, DateTimeOffset notAfter)
    {
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        return request.Create(Ca, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial);
    }

    /// <summary>True when the certificate chains to this CA (no revocation check).</summary>
    public bool Verifies(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }
}
