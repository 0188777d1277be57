/*
 * Forwards UI commands such as logout, suspend and resume, profile switching, settings changes and
 * the ready handshake to the session collection logic, setup logic, settings manager and secure
 * storage. It re-raises events from those components as its own events, and most of them end in a
 * state broadcast through OnSendCurrentState. Read-only properties resolve against the current
 * session's logic and fall back to default instances or values when no session is active. The
 * SessionCollectionLogic property is not set by the constructor and has to be assigned before any
 * method that uses it runs. When the active session changes, the ActionCenter and
 * SessionDetailsHandler subscriptions move to the new session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;
using static Shared.Client.Logic.Components.Session.SessionLogic;
using static Shared.Client.Logic.Components.Setup.SetupLogic;

namespace Shared.Client.Logic.Components.Ui;

using static SessionCollectionLogic;

/// <summary>
/// Notification delegates raised by StatusProvider. Only SendStoredSettingsDelegate carries a
/// payload, which is the secure storage blob.
/// </summary>
public delegate void SuspendOrResumeDelegate();
public delegate void CleanUpStateDelegate();
public delegate void SendCurrentStateDelegate();
public delegate void SendStoredSettingsDelegate(string secureStorageBlob);
public delegate void ShutdownDelegate();
public delegate void ReadyDelegate();

public class StatusProvider : IActionCenterConsumer
{
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    public readonly AppSettings AppSettings;
    /// <summary>
    /// Set by ReloadWebProfiles when a reload arrives while the connection is not idle. Logout
    /// clears it and runs the reload it put off.
    /// </summary>
    private bool _profilesNeedReload;
    private readonly SessionCollection _sessionCollection;
    /// <summary>
    /// Assigned only through the SessionCollectionLogic setter, so it is null until then.
    /// </summary>
    private SessionCollectionLogic _sessionCollectionLogic;

    /// <summary>
    /// Fallbacks that the properties below return when no session is current, so those properties
    /// never yield null.
    /// </summary>
    private readonly AppShortcutStore _defaultShortcutStore = new();
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();
    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();

    /// <summary>
    /// Sends setup updates straight to SendCurrentState, log saving to HandleSaveLogs, storage
    /// reloads to ReloadWebProfiles, and session changes and profile-switch starts to the handlers
    /// below. Session collection logic events are wired later, in the SessionCollectionLogic
    /// setter.
    /// </summary>
    public StatusProvider(
        SetupLogic setupLogic,
        LogPackageHandler logPackageHandler,
        ISettingsManager settingsManager,
        ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider,
        AppSettings appSettings,
        SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;
        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    public event SuspendOrResumeDelegate? OnSuspendOrResume;
    public event CleanUpStateDelegate? OnCleanUpState;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event SendStoredSettingsDelegate? OnSendStoredSettings;
    public event ShutdownDelegate? OnShutdown;
    public event ReadyDelegate? OnReady;

    public event PendingConsumerActionsUpdatedDelegate? OnPendingConsumerActionsUpdated;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event LogoutDelegate? OnLogout;

    public event Action? OnWebStatusUpdated;

    public SetupLogic SetupLogic { get; }

    /// <summary>
    /// The getter is private. Each assignment adds this provider's handlers to the assigned
    /// instance, and an instance assigned earlier keeps the handlers it already has.
    /// </summary>
    public SessionCollectionLogic SessionCollectionLogic
    {
        private get { return _sessionCollectionLogic; }
        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
            // Saves the selected profile id into settings; the null-forgiving operator does not
            // stop a null id from being stored.
            _sessionCollectionLogic.OnProfileSelected += profileId =>
            {
                _settingsManager.Profile = profileId!;
            };
        }
    }

    /// <summary>
    /// This and GetFirstUnavailableAtInGroup read _sessionCollectionLogic directly, so
    /// SessionCollectionLogic has to have been assigned first.
    /// </summary>
    public bool IsSessionFallback()
    {
        return _sessionCollectionLogic.IsFallbackSession();
    }

    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        return _sessionCollectionLogic.GetFirstUnavailableAtInGroup();
    }

    /// <summary>
    /// Null when no session is active; every derived property below copes with that.
    /// </summary>
    private ISessionLogic? CurrentSessionLogic
    {
        get { return _sessionCollection.CurrentSessionLogic; }
    }

    public IActionCenter? ActionCenter
    {
        get { return CurrentSessionLogic?.ActionCenter; }
    }

    public AppShortcutStore AppShortcutStore
    {
        // Uses the current session's store when there is one; otherwise it returns the default
        // store owned by this provider.
        get { return ActionCenter?.AppShortcutStore ?? _defaultShortcutStore; }
    }

    public ControllerDefinedClientSettings ClientSettings
    {
        get { return CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault; }
    }

    public string? HelpUrl
    {
        get { return CurrentSessionLogic?.HelpUrl; }
    }

    public bool ShouldAutoLogin { get; set; }

    /// <summary>
    /// True only when a session is active and its profile has a Grouping. With no session the
    /// null-conditional gives null, so the comparison is false.
    /// </summary>
    public bool IsProfileGroup => CurrentSessionLogic?.Profile.Grouping != null;

    public SessionDetailsHandler SessionDetailsHandler
    {
        get { return CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault; }
    }

    /// <summary>
    /// Reports Idle when there is no session, so ReloadWebProfiles reloads at once in that case.
    /// </summary>
    public ConnectionStatus ConnectionStatus
    {
        get { return CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle; }
    }

    public bool Suspended
    {
        get { return CurrentSessionLogic?.IsSuspended ?? false; }
    }

    public string? CurrentCollective
    {
        // Taken from the current profile's CaFingerprint; null when there is no session.
        get { return CurrentSessionLogic?.Profile.CaFingerprint; }
    }

    /// <summary>
    /// Read from and written to the settings manager, not AppSettings.
    /// </summary>
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    /// <summary>
    /// Returns a new empty list when no action center exists, so the result is never null.
    /// </summary>
    public List<IAction> GetPendingConsumerActions()
    {
        if (ActionCenter != null)
        {
            return ActionCenter.GetPendingConsumerActions();
        }

        return [];
    }

    public ProviderActions.IUserAction? GetUserActionFromId(string id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    /// <summary>
    /// Records a Switching marker with a local-time timestamp, then broadcasts state so the UI can
    /// show the switch in progress.
    /// </summary>
    private void HandleOnStartProfileSwitch()
    {
        AppSettings.LastProfileSwitch = new()
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = new DateTimeOffset(DateTime.Now)
        };
        SendCurrentState();
    }

    /// <summary>
    /// Moves the marker to Done only while it still reads Switching. A finish with no matching
    /// start leaves LastProfileSwitch unchanged, and no state is sent either way.
    /// </summary>
    private void HandleOnFinishProfileSwitch()
    {
        if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
        {
            AppSettings.LastProfileSwitch = new()
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = new DateTimeOffset(DateTime.Now)
            };
        }
    }

    /// <summary>
    /// Detaches from whatever session ActionCenter and SessionDetailsHandler resolve to at this
    /// moment, then attaches to the sessionLogic passed in. Because SessionDetailsHandler falls
    /// back to the default handler, the removal at the second step runs even when no session is
    /// active.
    /// </summary>
    private void HandleSessionChanging(ISessionLogic? sessionLogic)
    {
        if (ActionCenter != null)
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }

        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
        }

        // With a null session only the detach happens and no event is raised.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }

        sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
        // Raised right after attaching, so listeners refresh the web status for the new session
        // before the action center handlers are attached.
        OnWebStatusUpdated?.Invoke();
        Log.Debug("Session has been updated");

        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    /// <summary>
    /// Logs out through the session collection and then runs any web-profile reload that
    /// ReloadWebProfiles put off while connected. The reload call is not awaited.
    /// </summary>
    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        _sessionCollectionLogic.Logout(clearCredentials, null);

        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    /// <summary>
    /// OnSuspendOrResume is raised only after the suspend completes, and NotifyOnSuspendOrResume
    /// also broadcasts state; Resume follows the same order.
    /// </summary>
    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");
        await SessionCollectionLogic.SuspendAsync();
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");

        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    public void SwitchProfile(string id)
    {
        Log.Debug("Switch profile " + id);
        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection()
    {
        _sessionCollectionLogic.AbortProfileSelection();
    }

    public bool ProfileSelectionOngoing
    {
        get { return _sessionCollectionLogic.ProfileSelectionOngoing; }
    }

    /// <summary>
    /// Reloads at once when the connection is idle, which includes the case of no session because
    /// ConnectionStatus then reports Idle. Otherwise it sets the flag that the next Logout acts on.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");
        if (ConnectionStatus == ConnectionStatus.Idle)
        {
            SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }

    /// <summary>
    /// Asks SetupLogic to remove each profile in the collection, one call per profile.
    /// </summary>
    public void ClearProfiles()
    {
        foreach (Profile profile in _sessionCollection.Profiles)
        {
            SetupLogic.RemoveProfileAsync(profile);
        }
    }

    /// <summary>
    /// Wipes secure storage first and then settings; the in-memory AppSettings are left as they
    /// are.
    /// </summary>
    public void WipeData()
    {
        Log.Debug("Wiping data");
        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }

    /// <summary>
    /// Handshake from the UI. It may restore settings from the blob, then raises OnReady and
    /// broadcasts state, and only after that stores AutoLogin. So OnReady handlers and the state
    /// broadcast still see the previous ShouldAutoLogin value.
    /// </summary>
    public void Ready(ReadyParams readyParams)
    {
        if (Log.IsDebugEnabled)
        {
            // Guarded so the JSON serialization runs only when debug logging is on.
            Log.Debug("NotifyOnReady with '" + Serializer.ToJson(readyParams) + "'");
        }

        Log.Trace("Received ready");

        // A null or empty blob leaves storage and AppSettings untouched. After loading, AutoSaml
        // and NoIntroMessage are copied from the settings manager into AppSettings, and a set
        // NoIntroMessage marks the portal banner as already shown on the current session's
        // details, or on the default details if there is no session.
        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");
            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
            if (AppSettings.NoIntroMessage) SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
        }

        OnReady?.Invoke();

        SendCurrentState();
        ShouldAutoLogin = readyParams.AutoLogin;
    }

    /// <summary>
    /// Each setter below changes the in-memory AppSettings and then calls UpdateSettings, which
    /// saves the values and broadcasts state only outside the service.
    /// </summary>
    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetKeepCredentials(bool value)
    {
        AppSettings.KeepCredentials = value;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// Changes only the UI language; nothing is saved and no state is sent.
    /// </summary>
    public void SetLocale(string locale)
    {
        Log.Info($"Setting locale to {locale}.");
        I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    public void SetSystemInformation(string locale, string os, string version, string deviceId, object? browser, string host)
    {
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        // The host is kept in AppSettings, while locale, os, device id and browser go to the
        // system information provider.
        AppSettings.BrowserHost = host;
    }

    public string SaveLogs()
    {
        return _logPackageHandler.SaveLogs();
    }

    public void PortalIntroductionShown()
    {
        this.SessionCollectionLogic.PortalBannerShown();
    }

    public void SendStoredSettings(string secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    /// <summary>
    /// Copies the five flags into the settings manager, applies the PIN-caching side effect and
    /// broadcasts state. In the service it returns early, so AppSettings change only in memory and
    /// no state is sent.
    /// </summary>
    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");

        // Really don't have a good way to do this, making sure that setting autostart in the UI
        // doesn't try to do it all over again in the service.
        if (_settingsManager.IsService)
        {
            return;
        }

        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.KeepCredentials = settings.KeepCredentials;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;

        // Turning PIN caching off removes the PIN cached on the selected profile's certificate
        // provider right away; a profile with any other provider is left alone.
        if (!settings.PinCaching && _sessionCollection.SelectedProfile?.IdentityProvider is CertificateProvider provider)
        {
            provider.SecureCertificate?.RemoveCertificatePin();
        }

        SendCurrentState();
    }

    private void NotifyOnSuspendOrResume()
    {
        Log.Trace($"[{nameof(NotifyOnSuspendOrResume)}]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// A null configuration or a missing collective identifier is only logged, and no state is
    /// sent. Otherwise applyProfilesDirectly also turns ShouldAutoLogin on, which is never turned
    /// off here. SetupLogic then decides whether the user has to confirm: true queues a user action
    /// whose callback applies the configurations from disk, and false removes any such pending
    /// action.
    /// </summary>
    public async Task NotifyOnProfileConfigurationsUpdatedAsync(
        ProfileSettingsContract? profileSettings,
        ConfiguringCollectiveIdentifier? configuringCollectiveIdentifier,
        bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");

            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
            }
            else if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
            }
            else
            {
                if (applyProfilesDirectly)
                {
                    ShouldAutoLogin = true;
                }

                bool askToApplyConfiguration =
                    SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);

                if (askToApplyConfiguration)
                {
                    await SessionCollectionLogic
                        .AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
                }
                else
                {
                    // This to avoid stale status that says there is a configuration on controller that
                    // was not yet applied when there actually isn't.
                    SessionCollectionLogic.RemoveProfileConfigurationUserAction();
                }

                // State is sent only on the handled path, after the user action has been added or
                // removed.
                SendCurrentState();
            }
    }

    private void NotifyOnWebStatusUpdated()
    {
        OnWebStatusUpdated?.Invoke();
    }

    /// <summary>
    /// Each change to the pending actions also triggers a full state broadcast.
    /// </summary>
    private void NotifyOnPendingConsumerActionsUpdated()
    {
        Log.Trace($"[{nameof(NotifyOnPendingConsumerActionsUpdated)}]");
        OnPendingConsumerActionsUpdated?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// Without an instance, only the first subscriber is called, through DynamicInvoke with a null
    /// instance, and later subscribers get nothing. With an instance, every subscriber receives it.
    /// </summary>
    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace($"[{nameof(NotifyOnSendSamlLink)}]");
        if (instance is null)
        {
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
        }
        else
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace($"[{nameof(NotifyOnSendWeblink)}]");
        OnSendWeblink?.Invoke(url);
    }

    /// <summary>
    /// Lets the current session log extra information for the given temp directory if a session
    /// exists, then returns the current or default shortcut store to the log package handler.
    /// </summary>
    private AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);
        return AppShortcutStore;
    }
}
