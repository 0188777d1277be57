using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profile operations of the UI (add from a URL, select, remove, reload for web) and the
/// profile configurations that controllers send, which are stored and applied directly or after
/// the user agreed.
/// </summary>
public class SetupLogic
{
    private readonly Setup _setup;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly SessionCollection _sessionCollection;

    public SetupLogic(Setup setup, ISecureStorage secureStorage, ISettingsManager settingsManager,
        SessionCollection sessionCollection)
    {
        _setup = setup;
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _sessionCollection = sessionCollection;
        _setup.OnProfilesChanged += () => OnSetupUpdated?.Invoke();
    }

    public event Action OnSetupUpdated;

    /// <summary>
    /// For the UI's settings that StatusProvider does not expose (user approval).
    /// </summary>
    public ISettingsManager SettingsManager => _settingsManager;

    /// <summary>
    /// The last profile error (bad URL, unknown profile), for the model.
    /// </summary>
    public ErrorMessage ErrorMessage { get; private set; }

    public IEnumerable<Profile> Profiles => _sessionCollection.Profiles;
    public Profile SelectedProfile => _sessionCollection.SelectedProfile;

    public Profile FindProfile(string id) => _sessionCollection.FindProfile(id);

    public void ClearErrorMessage() => SetErrorMessage(null);

    /// <summary>
    /// Null when the profile URL is valid; checks the URL only.
    /// </summary>
    public ErrorMessage ValidateUrl(string url)
    {
        try
        {
            Setup.ParseProfileUrl(url);
            return null;
        }
        catch (ErrorMessageException e)
        {
            return e.ErrorMessage;
        }
    }

    /// <summary>
    /// Adds the profile of the URL and, with select, queues its selection. Returns null, or the
    /// error (also kept in ErrorMessage).
    /// </summary>
    public Task<ErrorMessage> AddProfileAsync(string url, bool select = true)
    {
        try
        {
            _setup.AddProfile(url, select);
            SetErrorMessage(null);
        }
        catch (ErrorMessageException e)
        {
            SetErrorMessage(e.ErrorMessage);
        }

        return Task.FromResult(ErrorMessage);
    }

    public Task SetProfileAsync(string id)
    {
        var profile = FindProfile(id);
        if (profile == null)
        {
            Log.Warn($"Cannot select unknown profile '{id}'.");
            SetErrorMessage(new ErrorMessage(DisplayMessages.UnknownProfile));
            return Task.CompletedTask;
        }

        _setup.SelectProfile(profile);
        SetErrorMessage(null);
        return Task.CompletedTask;
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        _setup.RemoveProfile(profile);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the profiles again from the secure storage (it was replaced by the UI's blob).
    /// </summary>
    public Task ReloadProfilesForWebAsync()
    {
        _setup.LoadProfiles();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores a controller's profile configuration when it would change the profiles. Applied at
    /// once with applyProfilesDirectly; otherwise returns true: the user is to be asked, and
    /// ApplyProfileConfigurationsFromDiskAsync applies it. False when nothing changes.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        var collective = configuringCollectiveIdentifier.CaFingerprint;
        var configuredIds = ParseProfiles(profileSettings).Select(p => p.ExtractedId).ToHashSet();
        var currentIds = _sessionCollection.Profiles.Where(p => p.ConfiguredBy == collective).Select(p => p.ExtractedId);
        var adminControlled = _settingsManager.ProfilesControlledByAdminCollectives?.Contains(collective) == true;
        if (configuredIds.SetEquals(currentIds) && adminControlled == profileSettings.ControlledByAdmin)
        {
            Log.Debug($"Profile configuration of {configuringCollectiveIdentifier} changes nothing.");
            return false;
        }

        Log.Info($"Profile configuration received from {configuringCollectiveIdentifier}: {profileSettings}");
        _secureStorage.StoreProfileConfiguration(collective, Serializer.ToJson(profileSettings));
        if (!applyProfilesDirectly)
        {
            return true;
        }

        ApplyProfileConfigurations();
        return false;
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        ApplyProfileConfigurations();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds the configured profiles (marked as the collective's); when the administrator controls
    /// them, the collective's profiles no longer configured are removed.
    /// </summary>
    private void ApplyProfileConfigurations()
    {
        foreach (var (collective, data) in _secureStorage.GetAndDeleteProfileConfigurations())
        {
            var profileSettings = Serializer.ToObject<ProfileSettingsContract>(data);
            if (profileSettings == null)
            {
                continue;
            }

            Log.Info($"Applying the profile configuration of '{collective}'.");
            var configured = ParseProfiles(profileSettings);
            foreach (var profile in configured)
            {
                var known = FindProfile(profile.ExtractedId);
                if (known != null)
                {
                    known.ConfiguredBy = collective;
                    _setup.StoreProfile(known);
                    continue;
                }

                profile.ConfiguredBy = collective;
                _setup.AddProfile(profile, false);
            }

            var adminCollectives = (_settingsManager.ProfilesControlledByAdminCollectives ?? Array.Empty<string>())
                .Where(c => c != collective).ToList();
            if (profileSettings.ControlledByAdmin)
            {
                adminCollectives.Add(collective);
                foreach (var stale in _sessionCollection.Profiles.Where(p =>
                             p.ConfiguredBy == collective && configured.All(c => c.ExtractedId != p.ExtractedId)).ToList())
                {
                    _setup.RemoveProfile(stale);
                }
            }

            _settingsManager.ProfilesControlledByAdminCollectives = adminCollectives;
        }

        OnSetupUpdated?.Invoke();
    }

    private static List<Profile> ParseProfiles(ProfileSettingsContract profileSettings)
    {
        var profiles = new List<Profile>();
        foreach (var url in profileSettings.ProfileUrls ?? new List<string>())
        {
            try
            {
                profiles.Add(Setup.ParseProfileUrl(url));
            }
            catch (ErrorMessageException)
            {
                Log.Warn($"Ignoring an invalid configured profile '{LogPackageHandler.TruncateProfileLink(url)}'.");
            }
        }

        return profiles;
    }

    private void SetErrorMessage(ErrorMessage errorMessage)
    {
        ErrorMessage = errorMessage;
        OnSetupUpdated?.Invoke();
    }
}
