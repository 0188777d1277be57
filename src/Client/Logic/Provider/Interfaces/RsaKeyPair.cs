using System;
using System.Security.Cryptography;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// An RSA key pair for the VPN certificate; PublicKey is PEM "PUBLIC KEY" (SubjectPublicKeyInfo).
/// </summary>
public sealed class RsaKeyPair : IDisposable
{
    public RsaKeyPair(RSA key)
    {
        Key = key;
        PublicKey = key.ExportSubjectPublicKeyInfoPem();
    }

    public RSA Key { get; }

    public string PublicKey { get; }

    public void Dispose() => Key.Dispose();
}
