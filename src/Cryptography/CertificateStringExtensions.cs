using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography
{
    public static class CertificateStringExtensions
    {
        /// <summary>
        /// SHA-256 of the certificate's DER encoding as lowercase hex. Takes a PEM certificate or
        /// its bare base64; throws CryptographicException or FormatException when it is neither.
        /// </summary>
        public static string GetSha256ThumbprintLower(this string certificate)
        {
            using var x509 = certificate.Contains("-----BEGIN", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(certificate)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.Trim()));
            return Convert.ToHexStringLower(SHA256.HashData(x509.RawData));
        }
    }
}
