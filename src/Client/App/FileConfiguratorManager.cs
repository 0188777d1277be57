/*
 * Keeps one ConfiguratorDocument in memory. It is loaded from _path at construction and again by
 * ReloadConfiguration. Every setter and every Remove or Store method changes it and rewrites the
 * whole file through FileSecureStorage.WriteOwnerOnly while holding the same lock that reads take.
 * Two removals leave this file alone: the admin-collective profiles are cleared in the settings
 * manager, and CA certificates are removed from secure storage. For the authentication
 * certificate, only its path, thumbprint, name and password are kept, not the certificate's
 * contents.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// IConfiguratorManager for the headless service: what a configurator set (controller URL,
/// credentials, authentication certificate) kept as one JSON file readable by the owner only.
/// </summary>
public class FileConfiguratorManager : IConfiguratorManager
{
    private readonly string _path;
    private readonly ISettingsManager _settingsManager;
    private readonly FileSecureStorage _secureStorage;
    private readonly object _lock = new();
    private ConfiguratorDocument _document = new();

    public FileConfiguratorManager(string path, ISettingsManager settingsManager, FileSecureStorage secureStorage)
    {
        _path = path;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        ReloadConfiguration();
    }

    public void ReloadConfiguration()
    {
        lock (_lock)
        {
            // A missing file, or JSON that reads as null, gives an empty document. The in-memory
            // document is replaced as a whole, which loses nothing because every change has
            // already been written.
            _document = File.Exists(_path)
                ? Serializer.ToObject<ConfiguratorDocument>(File.ReadAllText(_path)) ?? new()
                : new();
        }
    }

    public Uri ControllerUrl
    {
        get { lock (_lock) return _document.ControllerUrl; }
        set => Write(d => d.ControllerUrl = value);
    }

    public string PreferredAuthenticationCertificateName
    {
        get { lock (_lock) return _document.CertificateName; }
        set => Write(d => d.CertificateName = value);
    }

    /// <summary>
    /// Like every Write, this rewrites the file even when the value was already null.
    /// </summary>
    public void RemoveControllerUrl() => Write(d => d.ControllerUrl = null);

    /// <summary>
    /// Goes to the settings manager, so the change lands in its file and raises its OnChanged, not
    /// this document's.
    /// </summary>
    public void RemoveProfilesControlledByAdminCollectives() =>
        _settingsManager.ProfilesControlledByAdminCollectives = Array.Empty<string>();

    public void RemoveCredentials() => Write(d =>
    {
        d.Username = null;
        d.Password = null;
    });

    public void RemoveCaCert(string hostname) => _secureStorage.RemoveCaCertificate(hostname);

    public void RemoveAuthenticationCertificateName() => Write(d =>
    {
        d.CertificateName = null;
        d.CertificateId = null;
        d.CertificatePath = null;
        d.CertificatePassword = null;
    });

    public void StoreCredentials(Credentials credentials) => Write(d =>
    {
        d.Username = credentials.Username;
        d.Password = credentials.Password;
    });

    public Credentials GetCredentials()
    {
        lock (_lock)
        {
            // Presence depends on Username alone. A stored password without a username gives null,
            // and a username with a null password gives credentials with a null password.
            return _document.Username == null ? null : new Credentials(_document.Username, _document.Password);
        }
    }

    /// <summary>
    /// Opens the PKCS#12 file with the password (throws CryptographicException when it cannot) and
    /// keeps its path and password. Returns the certificate's subject, which becomes the
    /// preferred authentication certificate name.
    /// </summary>
    public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
    {
        // Stored as an absolute path so later loads do not depend on the working directory.
        var fullPath = Path.GetFullPath(authenticationCertificatePath);
        // Loaded before Write, so a wrong password or unreadable file throws here and the document
        // stays unchanged. The certificate is disposed when the method returns; only its name and
        // thumbprint strings are kept.
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(fullPath, authenticationCertificatePassword);
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        Write(d =>
        {
            d.CertificateName = name;
            d.CertificateId = certificate.Thumbprint;
            d.CertificatePath = fullPath;
            d.CertificatePassword = authenticationCertificatePassword;
        });
        return name;
    }

    /// <summary>
    /// The stored certificate with its password as the PIN; null when none is stored.
    /// </summary>
    public SecureCertificate GetAuthenticationCert()
    {
        lock (_lock)
        {
            // Depends on CertificatePath, so a name set only through
            // PreferredAuthenticationCertificateName still gives null here.
            if (_document.CertificatePath == null)
            {
                return null;
            }

            return new SecureCertificate(_document.CertificateId, _document.CertificateName, _document.CertificatePath)
            {
                Pin = new NetworkCredential("", _document.CertificatePassword).SecurePassword
            };
        }
    }

    private void Write(Action<ConfiguratorDocument> change)
    {
        lock (_lock)
        {
            // The change is applied before the file is written, so if the write throws, the
            // in-memory document keeps the change.
            change(_document);
            FileSecureStorage.WriteOwnerOnly(_path, Serializer.ToJson(_document));
        }
    }

    private class ConfiguratorDocument
    {
        public Uri ControllerUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string CertificateName { get; set; }
        public string CertificateId { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatePassword { get; set; }
    }
}
