using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A PEM certificate (CA, next CA, signed VPN certificate).
    /// </summary>
    public class CertificateContract
    {
        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }
    }

    /// <summary>
    /// The public key to certify, PEM "PUBLIC KEY" (SubjectPublicKeyInfo).
    /// </summary>
    public class PublicKeyContract
    {
        [JsonPropertyName("publicKey")]
        public string PublicKey { get; set; }
    }
}
