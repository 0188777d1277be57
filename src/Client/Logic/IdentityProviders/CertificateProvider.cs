using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a user certificate (a PKCS#12 file; its password is the PIN): the provider signs
/// "&lt;provider name&gt;|&lt;UTC time&gt;" with the certificate's key.
/// </summary>
public class CertificateProvider(ProviderNameObject providerNameObject) : IdentityProvider(providerNameObject)
{
    private static readonly string[] Pkcs12Patterns = ["*.p12", "*.pfx"];

    public SecureCertificate SecureCertificate { get; set; }

    public override bool RequireUiAction =>
        SecureCertificate == null || (SecureCertificate.Pin == null && NeedsPin(SecureCertificate));

    public override void DiscardToken(bool discardCredentials = false)
    {
        if (discardCredentials)
        {
            SecureCertificate?.RemoveCertificatePin();
        }
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.SignedData = CreateSignedData();
    }

    /// <summary>
    /// Signs with the selected certificate, opened with pin (null: the cached PIN, else none).
    /// </summary>
    public SignedData CreateSignedData(string pin = null)
    {
        if (SecureCertificate == null)
        {
            throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        }

        using var certificate = Open(SecureCertificate.Pkcs12Path, pin ?? ToText(SecureCertificate.Pin));
        using var key = certificate?.GetRSAPrivateKey();
        if (key == null)
        {
            Log.Warn($"Certificate '{SecureCertificate}' could not be opened or has no RSA private key.");
            throw new ErrorMessageException(pin != null || SecureCertificate.Pin != null
                ? "The certificate PIN is incorrect."
                : DisplayMessages.CertificateFailed);
        }

        var data = $"{Name}|{DateTime.UtcNow:O}";
        return new SignedData
        {
            Certificate = certificate.ExportCertificatePem(),
            Data = data,
            Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        };
    }

    /// <summary>
    /// The user certificates in a directory. A file that opens without a password is named by its thumbprint and
    /// subject; one that needs its PIN by its file name.
    /// </summary>
    public static List<SecureCertificate> LoadCertificates(string directory)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return [];
        }

        return Pkcs12Patterns.SelectMany(pattern => Directory.GetFiles(directory, pattern))
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path =>
            {
                using var certificate = Open(path, null);
                return certificate != null
                    ? new SecureCertificate(certificate.Thumbprint, certificate.Subject, path)
                    : new SecureCertificate(Path.GetFileNameWithoutExtension(path), Path.GetFileName(path), path);
            })
            .ToList();
    }

    public static bool NeedsPin(SecureCertificate certificate)
    {
        using var opened = Open(certificate.Pkcs12Path, null);
        return opened == null;
    }

    /// <summary>
    /// Null when the file cannot be opened with that password (a null password tries none and the empty one).
    /// </summary>
    private static X509Certificate2 Open(string path, string password)
    {
        foreach (var candidate in password == null ? new[] { null, "" } : new[] { password })
        {
            try
            {
                return X509CertificateLoader.LoadPkcs12FromFile(path, candidate, X509KeyStorageFlags.EphemeralKeySet);
            }
            catch (CryptographicException)
            {
            }
            catch (IOException e)
            {
                Log.Warn($"Certificate file '{path}' could not be read: {e.Message}");
                return null;
            }
        }

        return null;
    }

    private static string ToText(SecureString secureString)
    {
        return secureString == null ? null : new NetworkCredential(string.Empty, secureString).Password;
    }
}
