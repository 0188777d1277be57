using System.Security;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// A user certificate for certificate sign-in: a PKCS#12 file and the PIN (the file's password),
/// which may be cached in memory.
/// </summary>
public class SecureCertificate
{
    [JsonConstructor]
    public SecureCertificate(string id, string name, string pkcs12Path)
    {
        Id = id;
        Name = name;
        Pkcs12Path = pkcs12Path;
    }

    /// <summary>
    /// The certificate's thumbprint (X509Certificate2.Thumbprint).
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// The subject, for display.
    /// </summary>
    public string Name { get; }

    public string Pkcs12Path { get; }

    [JsonIgnore]
    public SecureString Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin?.Dispose();
        Pin = null;
    }

    public override string ToString() => $"{Name} ({Id})";
}
