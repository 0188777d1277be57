/*
 * Holds all sections in one nested dictionary behind a lock. Get, Set and Remove reach a section
 * through Section, which creates it on first use. Every mutation runs through Change, which
 * rewrites the whole file and then raises OnChanged outside the lock. ToBlob and SaveFromBlob bind
 * this storage to FileSettingsManager by carrying both documents' JSON as strings in a
 * BlobDocument. FileConfiguratorManager and FileSettingsManager reuse WriteOwnerOnly for their own
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// ISecureStorage kept as one JSON file (readable by the owner only) of sections, each mapping a
/// key to a text value; every change is written at once. The stored-settings blob holds this
/// document and the settings document.
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    /// <summary>
    /// These are the top-level keys in the JSON file, so renaming one leaves the data stored under
    /// the old key unread.
    /// </summary>
    private const string CredentialsSection = "credentials";
    private const string OidcSection = "oidcRefreshTokens";
    private const string OnBoardingSection = "onBoardingCookies";
    private const string CaSection = "caCertificates";
    private const string NextCaSection = "nextCaCertificates";
    private const string ClientCertificateSection = "clientCertificates";
    private const string ProfileSection = "profiles";
    private const string ProfileConfigurationSection = "profileConfigurations";

    private readonly string _path;
    private readonly FileSettingsManager _settingsManager;
    private readonly object _lock = new();
    /// <summary>
    /// Reads also go through Section and can add an empty section in memory. That section reaches
    /// the file with the next change.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _sections;

    public FileSecureStorage(string path, FileSettingsManager settingsManager)
    {
        _path = path;
        _settingsManager = settingsManager;
        _sections = File.Exists(path) ? Parse(File.ReadAllText(path)) : new();
    }

    public event Action OnReload;

    /// <summary>
    /// Raised after every change that was written.
    /// </summary>
    public event Action OnChanged;

    /// <summary>
    /// The value is itself JSON, so the file holds a JSON string nested inside the section.
    /// </summary>
    public void StoreCredentials(Credentials credentials, string profileId) =>
        Set(CredentialsSection, profileId, Serializer.ToJson(new StoredCredentials { Username = credentials.Username, Password = credentials.Password }));

    public Credentials FetchCredentials(string profileId)
    {
        var json = Get(CredentialsSection, profileId);
        // A null profile id, a missing entry or stored JSON that reads as null all give null.
        var stored = json == null ? null : Serializer.ToObject<StoredCredentials>(json);
        return stored == null ? null : new Credentials(stored.Username, stored.Password);
    }

    public void RemoveCredentials(string profileId) => Remove(CredentialsSection, profileId);

    public string FetchOidcRefreshToken(string id) => Get(OidcSection, id);
    public void StoreOidcRefreshToken(string id, string data) => Set(OidcSection, id, data);
    public void RemoveOidcRefreshToken(string id) => Remove(OidcSection, id);

    public void StoreOnBoardingCookie(string key, string value) => Set(OnBoardingSection, key, value);
    public string FetchOnBoardingCookie(string key) => Get(OnBoardingSection, key);

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) =>
        Set(CaSection, hostname, base64EncodedCaCertificate);

    /// <summary>
    /// There is no system certificate store here, so useSystemStore changes nothing.
    /// </summary>
    public string FetchCaCertificate(string hostname, bool useSystemStore) => Get(CaSection, hostname);

    public void RemoveCaCertificate(string hostname) => Remove(CaSection, hostname);

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) =>
        Set(NextCaSection, hostname, base64EncodedCaCertificate);

    public string FetchNextCaCertificate(string hostname) => Get(NextCaSection, hostname);

    /// <summary>
    /// The next CA becomes the host's CA, and the on-boarding cookies stored under the previous
    /// CA's prefix move to the next one's.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        Change(() =>
        {
            var next = Section(NextCaSection);
            // Without a next CA, the current CA stays as it is, and the cookies below are still
            // moved.
            if (next.Remove(hostname, out var certificate))
            {
                Section(CaSection)[hostname] = certificate;
            }

            // An empty previous prefix would match every key, so migration is skipped in that case
            // and when the next prefix is null.
            if (string.IsNullOrEmpty(previousOnBoardingPrefix) || nextOnBoardingPrefix == null)
            {
                return;
            }

            var cookies = Section(OnBoardingSection);
            // Keys are listed before the loop, so renamed keys are not visited again. Example:
            // with prefixes "a:" and "b:", key "a:x" becomes "b:x" and keeps its value,
            // overwriting any existing "b:x". The CA change and the cookie moves are saved in a
            // single write.
            foreach (var key in cookies.Keys.Where(k => k.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)).ToList())
            {
                cookies.Remove(key, out var cookie);
                cookies[nextOnBoardingPrefix + key.Substring(previousOnBoardingPrefix.Length)] = cookie;
            }
        });
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) =>
        Set(ClientCertificateSection, distinguishedName, base64EncodedPkcs12);

    public string FetchClientCertificate(string distinguishedName) => Get(ClientCertificateSection, distinguishedName);
    public void RemoveClientCertificate(string distinguishedName) => Remove(ClientCertificateSection, distinguishedName);

    public List<string> FetchProfileIds()
    {
        lock (_lock)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the storage
            // changes.
            return Section(ProfileSection).Keys.ToList();
        }
    }

    public void StoreProfile(string id, string data) => Set(ProfileSection, id, data);
    public string LoadProfile(string id) => Get(ProfileSection, id);
    public void RemoveProfile(string id) => Remove(ProfileSection, id);

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) =>
        Set(ProfileConfigurationSection, configuringCollectiveIdentifier, data);

    public IEnumerable<(string, string)> GetAndDeleteProfileConfigurations()
    {
        List<(string, string)> configurations = null;
        // Reading and clearing happen in one Change, so a configuration stored at the same time is
        // either returned here or kept. The file is written and OnChanged raised even when the
        // section was empty.
        Change(() =>
        {
            var section = Section(ProfileConfigurationSection);
            configurations = section.Select(entry => (entry.Key, entry.Value)).ToList();
            section.Clear();
        });
        return configurations;
    }

    public void Wipe()
    {
        // Clears only this storage; FileSettingsManager's document is untouched.
        Change(() => _sections.Clear());
    }

    /// <summary>
    /// Loads a blob made by ToBlob: this storage and the settings are replaced by its contents.
    /// </summary>
    public void SaveFromBlob(string blob)
    {
        // A null document logs a warning and changes nothing, and OnReload is not raised.
        var document = Serializer.ToObject<BlobDocument>(blob);
        if (document == null)
        {
            Log.Warn("Ignoring an empty stored-settings blob.");
            return;
        }

        // Parsed before Change, so the lock is held only for the swap. An empty SecureStorage
        // string empties every section.
        var sections = string.IsNullOrEmpty(document.SecureStorage) ? new() : Parse(document.SecureStorage);
        Change(() => _sections = sections);
        // An empty Settings string keeps the current settings. Otherwise Load replaces them,
        // writes their file and raises the settings manager's OnChanged. OnReload follows after
        // both parts are done.
        if (!string.IsNullOrEmpty(document.Settings))
        {
            _settingsManager.Load(document.Settings);
        }

        OnReload?.Invoke();
    }

    /// <summary>
    /// This storage and the settings as one text, for the UI to keep (web clients).
    /// </summary>
    public string ToBlob()
    {
        string secureStorage;
        lock (_lock)
        {
            // The settings half is read afterwards under the settings manager's own lock, so the
            // two halves are not one snapshot.
            secureStorage = Serializer.ToJson(_sections);
        }

        return Serializer.ToJson(new BlobDocument { SecureStorage = secureStorage, Settings = _settingsManager.ToJson() });
    }

    private static Dictionary<string, Dictionary<string, string>> Parse(string json) =>
        Serializer.ToObject<Dictionary<string, Dictionary<string, string>>>(json) ?? new();

    /// <summary>
    /// Callers must hold _lock; this method both reads and adds to _sections.
    /// </summary>
    private Dictionary<string, string> Section(string name)
    {
        if (!_sections.TryGetValue(name, out var section))
        {
            section = new Dictionary<string, string>();
            _sections[name] = section;
        }

        return section;
    }

    private string Get(string section, string key)
    {
        // A null key returns null without locking. Set and Remove get no such check, so a null key
        // there makes the dictionary throw ArgumentNullException.
        if (key == null)
        {
            return null;
        }

        lock (_lock)
        {
            return Section(section).GetValueOrDefault(key);
        }
    }

    private void Set(string section, string key, string value) => Change(() => Section(section)[key] = value);

    private void Remove(string section, string key) => Change(() => Section(section).Remove(key));

    private void Change(Action change)
    {
        lock (_lock)
        {
            change();
            WriteOwnerOnly(_path, Serializer.ToJson(_sections));
        }

        // Raised after the lock is released and only when the write did not throw, so handlers can
        // call back into this storage.
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Writes a temporary file readable by the owner only, then moves it over the path.
    /// </summary>
    internal static void WriteOwnerOnly(string path, string text)
    {
        var temporary = path + ".tmp";
        // The empty file is created first so that, off Windows, its mode is narrowed to owner read
        // and write before the text goes in. Moving with overwrite then replaces the target file
        // as a whole. On Windows the mode step is skipped.
        File.WriteAllText(temporary, "");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.WriteAllText(temporary, text);
        File.Move(temporary, path, true);
    }

    private class StoredCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    private class BlobDocument
    {
        public string SecureStorage { get; set; }
        public string Settings { get; set; }
    }
}
