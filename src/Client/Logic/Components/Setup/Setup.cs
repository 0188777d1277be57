/*
 * Turns profile URLs into Profile objects, keeps them as JSON in the secure storage and feeds the
 * SessionCollection's queues, so sessions are created, selected or removed on its next pass.
 * ParseProfileUrl validates a URL and derives a stable id from it. AddProfile and RemoveProfile
 * change the storage first and then queue the change. LoadProfiles brings the collection back in
 * line with what is stored. Additions, removals, loads and fingerprint migrations raise
 * OnProfilesChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Debug;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Utility.Url;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles: made from profile URLs, kept in the secure storage and handed to the
/// SessionCollection as queued additions, selections and removals.
/// </summary>
public class Setup
{
    private const string Scheme = "evsatix";
    private const string Host = "profile";

    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly SessionCollection _sessionCollection;

    public Setup(ISecureStorage secureStorage, ISettingsManager settingsManager, SessionCollection sessionCollection)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _sessionCollection = sessionCollection;
    }

    /// <summary>
    /// Raised when a profile was added, removed or changed.
    /// </summary>
    public event Action OnProfilesChanged;

    /// <summary>
    /// Reads a profile URL: evsatix://profile?controller=..&amp;fingerprint=..&amp;provider=..
    /// with optional name, group and weight. Throws ErrorMessageException when it is not valid.
    /// </summary>
    public static Profile ParseProfileUrl(string url)
    {
        if (!EvsatixUrlValidator.IsSafeUrl(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("it is not an evsatix://profile link");
        }

        // A missing key reads as null, and Uri.TryCreate fails on null, so a URL without a
        // controller is rejected here.
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (!Uri.TryCreate(query["controller"], UriKind.Absolute, out var controllerUrl) ||
            controllerUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw Invalid("no https controller URL");
        }

        // The fingerprint is lowercased so that a value sent in capitals is stored and compared in
        // one form.
        var fingerprint = query["fingerprint"]?.ToLowerInvariant();
        // It needs exactly 64 hex characters, the length of a SHA-256 digest in hex; a missing
        // fingerprint is null and fails the pattern.
        if (fingerprint is not { Length: 64 } || !fingerprint.All(Uri.IsHexDigit))
        {
            throw Invalid("no SHA-256 CA fingerprint");
        }

        var provider = query["provider"];
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw Invalid("no identity provider");
        }

        ProfileGrouping grouping = null;
        if (!string.IsNullOrEmpty(query["group"]))
        {
            // A group given without a weight gets weight 1. A weight of "0" is accepted, while
            // "-3" or "abc" is rejected. Without a group, any weight is ignored.
            var weight = 1;
            if (query["weight"] != null && (!int.TryParse(query["weight"], out weight) || weight < 0))
            {
                throw Invalid("the weight is not a number");
            }

            grouping = new ProfileGrouping(query["group"], weight);
        }

        var controller = controllerUrl.ToString();
        // The id depends only on the controller and the provider: the first 16 hex digits of
        // SHA-256 over "controller|provider", lowercased. Re-adding the same controller and
        // provider with another name, group or fingerprint therefore gives the same id and
        // replaces the earlier profile.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{controller}|{provider}")))
            .Substring(0, 16).ToLowerInvariant();
        var name = string.IsNullOrWhiteSpace(query["name"]) ? $"{controllerUrl.Host} ({provider})" : query["name"];
        return new Profile(url, id, controllerUrl, fingerprint, provider, name, grouping);
    }

    /// <summary>
    /// Adds (or replaces) the profile of the URL, stores it and queues its session; with select,
    /// also queues its selection. Throws ErrorMessageException when the URL is not valid.
    /// </summary>
    public Profile AddProfile(string url, bool select = true)
    {
        var profile = ParseProfileUrl(url);
        AddProfile(profile, select);
        return profile;
    }

    public void AddProfile(Profile profile, bool select)
    {
        Log.Info($"Adding {profile.ToLogString()}.");
        // The profile is stored before its session is queued. A later LoadProfiles queues the
        // removal of any profile in the collection that is not in the storage.
        StoreProfile(profile);
        _sessionCollection.QueueSessionAddition(profile);
        if (select)
        {
            SelectProfile(profile);
        }

        OnProfilesChanged?.Invoke();
    }

    public void SelectProfile(Profile profile)
    {
        Log.Info($"Selecting {profile.ToLogString()}.");
        _sessionCollection.QueueSessionSelection(profile);
    }

    /// <summary>
    /// Forgets the profile, its stored credentials and tokens, and queues the removal of its
    /// session.
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        Log.Info($"Removing {profile.ToLogString()}.");
        // Drops the stored profile, its credentials and its refresh token, all keyed by the same
        // id.
        _secureStorage.RemoveProfile(profile.ExtractedId);
        _secureStorage.RemoveCredentials(profile.ExtractedId);
        _secureStorage.RemoveOidcRefreshToken(profile.ExtractedId);
        // Clears the last-selected setting when it names this profile, so LoadProfiles does not
        // try to select it again.
        if (_settingsManager.Profile == profile.ExtractedId)
        {
            _settingsManager.Profile = null;
        }

        _sessionCollection.QueueSessionRemoval(profile);
        OnProfilesChanged?.Invoke();
    }

    /// <summary>
    /// Brings the profiles in line with the secure storage: stored profiles that are missing or
    /// changed are queued for addition, profiles no longer stored for removal, and the last
    /// selected profile (settings) is selected when no session is current.
    /// </summary>
    public void LoadProfiles()
    {
        var stored = new List<Profile>();
        foreach (var id in _secureStorage.FetchProfileIds())
        {
            var profile = Load(id);
            if (profile != null)
            {
                stored.Add(profile);
            }
        }

        // Profiles the collection still holds but the storage no longer has are queued for
        // removal.
        foreach (var profile in _sessionCollection.Profiles.Where(p => stored.All(s => s.ExtractedId != p.ExtractedId)))
        {
            _sessionCollection.QueueSessionRemoval(profile);
        }

        foreach (var profile in stored)
        {
            var known = _sessionCollection.FindProfile(profile.ExtractedId);
            // A stored profile whose URL or fingerprint differs from the known one is queued for
            // removal and then re-added, so its session is rebuilt. Unchanged profiles are left
            // alone.
            if (known == null || known.Url != profile.Url || known.CaFingerprint != profile.CaFingerprint)
            {
                if (known != null)
                {
                    _sessionCollection.QueueSessionRemoval(known);
                }

                _sessionCollection.QueueSessionAddition(profile);
            }
        }

        var last = _settingsManager.Profile == null ? null : _sessionCollection.FindProfile(_settingsManager.Profile);
        // A selection is queued only when the last-selected profile is not already the current
        // session, which avoids a needless switch.
        if (last != null && _sessionCollection.CurrentSessionLogic?.Profile.ExtractedId != last.ExtractedId)
        {
            SelectProfile(last);
        }

        Log.Info($"{stored.Count} profile(s) loaded.");
        OnProfilesChanged?.Invoke();
    }

    /// <summary>
    /// After a CA rotation, profiles that name the current CA's fingerprint name the next one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentFingerprint, string nextFingerprint)
    {
        // Matching ignores case because parsed fingerprints are lowercase, while the argument may
        // not be.
        foreach (var profile in _sessionCollection.Profiles.Where(p =>
                     string.Equals(p.CaFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase)))
        {
            Log.Info($"Migrating the CA fingerprint of {profile.ToLogString()}.");
            // The profile is changed in place and then written back, so Load keeps the new
            // fingerprint.
            profile.CaFingerprint = nextFingerprint;
            StoreProfile(profile);
        }

        OnProfilesChanged?.Invoke();
    }

    internal void StoreProfile(Profile profile)
    {
        // Only these three values are kept; everything else is derived again from the URL when the
        // profile is loaded.
        _secureStorage.StoreProfile(profile.ExtractedId, Serializer.ToJson(new StoredProfile
        {
            Url = profile.Url,
            CaFingerprint = profile.CaFingerprint,
            ConfiguredBy = profile.ConfiguredBy
        }));
    }

    private Profile Load(string id)
    {
        var json = _secureStorage.LoadProfile(id);
        StoredProfile stored = null;
        try
        {
            stored = string.IsNullOrEmpty(json) ? null : Serializer.ToObject<StoredProfile>(json);
        }
        catch (FormatException e)
        {
            // An unreadable entry is logged and then treated like a missing one.
            Log.Warn($"Stored profile '{id}' cannot be read: {e.Message}");
        }

        if (string.IsNullOrEmpty(stored?.Url))
        {
            return null;
        }

        Profile profile;
        try
        {
            // A stored URL that no longer parses drops the profile instead of failing the whole
            // load.
            profile = ParseProfileUrl(stored.Url);
        }
        catch (ErrorMessageException)
        {
            return null;
        }

        // The stored fingerprint wins over the one in the URL, so a fingerprint changed by a CA
        // rotation survives a reload.
        profile.CaFingerprint = stored.CaFingerprint ?? profile.CaFingerprint;
        profile.ConfiguredBy = stored.ConfiguredBy;
        return profile;
    }

    private static ErrorMessageException Invalid(string reason)
    {
        Log.Warn($"Rejected profile URL: {reason}.");
        // The user sees one generic message; the specific reason goes only to the log.
        return new ErrorMessageException(DisplayMessages.InvalidProfileUrl);
    }

    private class StoredProfile
    {
        public string Url { get; set; }
        public string CaFingerprint { get; set; }
        public string ConfiguredBy { get; set; }
    }
}
