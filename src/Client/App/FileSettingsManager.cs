/*
 * Keeps one SettingsDocument in memory behind a lock. Each property getter goes through Read. Each
 * setter goes through Write, which applies the change, rewrites the whole file with
 * FileSecureStorage.WriteOwnerOnly and raises OnChanged after the lock is released. IsWeb,
 * ScriptsPath and TimeoutSettings come from the constructor or from defaults and are never written
 * to the file. ToJson and Load let FileSecureStorage carry this document inside the
 * stored-settings blob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// ISettingsManager kept as one JSON file; every change is written at once.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    private readonly string _path;
    private readonly object _lock = new();
    private SettingsDocument _document;

    public FileSettingsManager(string path, bool isWeb, string scriptsPath)
    {
        _path = path;
        IsWeb = isWeb;
        ScriptsPath = scriptsPath;
        // A missing file, or JSON that reads as null, gives the document's defaults: false for
        // flags and null for the rest.
        _document = File.Exists(path) ? Serializer.ToObject<SettingsDocument>(File.ReadAllText(path)) ?? new() : new();
    }

    /// <summary>
    /// Raised after every change that was written.
    /// </summary>
    public event Action OnChanged;

    public bool IsWeb { get; }
    public TimeoutSettings TimeoutSettings { get; } = new();
    public string ScriptsPath { get; }

    public Uri ControllerUrl { get => Read(d => d.ControllerUrl); set => Write(d => d.ControllerUrl = value); }
    /// <summary>
    /// The getter returns the document's own list and the setter stores the caller's list. Changes
    /// made to its items later reach the file only with the next write of any setting.
    /// </summary>
    public List<string> DefaultProfiles { get => Read(d => d.DefaultProfiles); set => Write(d => d.DefaultProfiles = value); }
    public bool KeepCredentials { get => Read(d => d.KeepCredentials); set => Write(d => d.KeepCredentials = value); }
    public bool PinCaching { get => Read(d => d.PinCaching); set => Write(d => d.PinCaching = value); }
    public bool AutoStart { get => Read(d => d.AutoStart); set => Write(d => d.AutoStart = value); }
    public bool AutoSaml { get => Read(d => d.AutoSaml); set => Write(d => d.AutoSaml = value); }
    public bool HasPendingVersionUpdate { get => Read(d => d.HasPendingVersionUpdate); set => Write(d => d.HasPendingVersionUpdate = value); }
    public bool HasUserApproval { get => Read(d => d.HasUserApproval); set => Write(d => d.HasUserApproval = value); }
    public string ManagedAppConfig { get => Read(d => d.ManagedAppConfig); set => Write(d => d.ManagedAppConfig = value); }
    public string Profile { get => Read(d => d.Profile); set => Write(d => d.Profile = value); }
    public bool NoIntroMessage { get => Read(d => d.NoIntroMessage); set => Write(d => d.NoIntroMessage = value); }
    public string ConfirmedMessageOfTheDay { get => Read(d => d.ConfirmedMessageOfTheDay); set => Write(d => d.ConfirmedMessageOfTheDay = value); }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        // A stored null reads back as an empty list. The setter copies the value, so later changes
        // to the caller's collection do not reach the document.
        get => Read(d => (IReadOnlyList<string>)d.ProfilesControlledByAdminCollectives ?? Array.Empty<string>());
        set => Write(d => d.ProfilesControlledByAdminCollectives = value == null ? null : new List<string>(value));
    }

    public void Wipe()
    {
        // The lambda replaces _document instead of changing d. Write serializes _document after
        // the change, so the new empty document is what gets written.
        Write(d => _document = new SettingsDocument());
    }

    /// <summary>
    /// The whole document as JSON (part of the stored-settings blob).
    /// </summary>
    internal string ToJson()
    {
        // Serialized under the lock so the JSON is one consistent snapshot.
        return Read(d => Serializer.ToJson(d));
    }

    /// <summary>
    /// Replaces the whole document (from the stored-settings blob).
    /// </summary>
    internal void Load(string json)
    {
        // Parsed outside the lock. JSON that reads as null resets every setting to its default
        // instead of leaving the current ones.
        var document = Serializer.ToObject<SettingsDocument>(json) ?? new SettingsDocument();
        Write(d => _document = document);
    }

    private T Read<T>(Func<SettingsDocument, T> get)
    {
        lock (_lock)
        {
            return get(_document);
        }
    }

    private void Write(Action<SettingsDocument> change)
    {
        lock (_lock)
        {
            change(_document);
            FileSecureStorage.WriteOwnerOnly(_path, Serializer.ToJson(_document));
        }

        // Raised only after a successful write and outside the lock, so handlers can read settings
        // again.
        OnChanged?.Invoke();
    }

    private class SettingsDocument
    {
        public Uri ControllerUrl { get; set; }
        public List<string> DefaultProfiles { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool HasPendingVersionUpdate { get; set; }
        public bool HasUserApproval { get; set; }
        public string ManagedAppConfig { get; set; }
        public string Profile { get; set; }
        public bool NoIntroMessage { get; set; }
        public string ConfirmedMessageOfTheDay { get; set; }
        public List<string> ProfilesControlledByAdminCollectives { get; set; }
    }
}
