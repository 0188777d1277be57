using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Debug;
using Shared.Client.Logic.Extensions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Utils;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic;

/// <summary>
/// Holds the per-profile session logics via SessionCollection. Each ProcessAsync pass applies the
/// queued removals, additions and selections, in that order, before it processes the current
/// session.
/// </summary>
public class SessionCollectionLogic : IDisposable
{
    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly IClientIdleLogic _idleLogic;
    private readonly SessionCollection _sessionCollection;

    /// <summary>
    /// Used to interrupt profile selection when waiting for a connection to be established.
    /// </summary>
    private CancellationTokenSource? _profileSelectionCts;

    public SessionCollectionLogic(
        SessionLogicFactory sessionLogicFactory,
        SessionCollection sessionCollection,
        IClientIdleLogic idleLogic)
    {
        _sessionLogicFactory = sessionLogicFactory;
        _sessionCollection = sessionCollection;
        _idleLogic = idleLogic;
    }

    private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;

    private ISessionLogic? CurrentSessionLogic
    {
        get => _sessionCollection.CurrentSessionLogic;
        set => _sessionCollection.CurrentSessionLogic = value;
    }

    /// <summary>
    /// Abort profile selection. Do nothing if not called while selecting profile.
    /// </summary>
    public void AbortProfileSelection()
    {
        _profileSelectionCts?.Cancel();
    }

    /// <summary>
    /// Return true if profile selection is going.
    /// Do not consider <see cref="AbortProfileSelection"/> after the profile selection finishes.
    /// </summary>
    public bool ProfileSelectionOngoing => _profileSelectionCts is { IsCancellationRequested: false } ||
                                           _sessionCollection.HasQueuedSessionSelections();

    /// <summary>
    /// True if the current profile has no profile group and no weight e.g phonebook login or portal script.
    /// </summary>
    public bool IsFallbackSession() => CurrentSessionLogic?.Profile?.Grouping?.Weight is 0;

    /// <summary>
    /// Returns first <see cref="ISessionLogic.UnavailableAt"/> from the same grouping
    /// as <see cref="CurrentSessionLogic"/> profile.
    /// Returns <see cref="DateTimeOffset.MinValue"/> if there is no active <see cref="ISessionLogic"/>.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        var currentProfile = CurrentSessionLogic?.Profile;
        // MinValue is returned without a current session, or when the collection holds no
        // sessions for the current profile.
        if (currentProfile == null || !_sessionCollection.TryGetSessionLogics(currentProfile, out var sessionLogics))
        {
            return DateTimeOffset.MinValue;
        }

        // Earliest UnavailableAt in the group. Enumerable.Min throws on an empty list.
        return sessionLogics.Min(s => s.UnavailableAt);
    }

    /// <summary>
    /// </summary>
    /// <returns>
    /// False if none of the sessions in <see cref="SessionLogics"/>
    /// is selected as the current active profile.
    /// </returns>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Remove the sessions queued for removal.
        while (_sessionCollection.TryDequeueSessionRemoval(out var session))
        {
            // Removals run first. Removing the current session queues a replacement selection, and
            // the selection loop below handles it in this same pass.
            RemoveSession(session);
        }

        // Create the sessions queued for addition
        while (_sessionCollection.TryDequeueSessionAddition(out var profile))
        {
            // Additions come before selections, so a selection queued for a new profile reuses the
            // session created here.
            await CreateSessionLogicAsync(profile);
        }

        // Switch to the sessions queued for selection.
        while (_sessionCollection.TryDequeueSessionSelection(out var profile))
        {
            // Every queued selection is switched to in turn, so the last one queued ends up
            // current.
            await ProcessSwitchSessionAsync(currentTime, profile);
        }

        if (CurrentSessionLogic == null)
        {
            // Fallback for when no selection was queued or the queued ones left no current
            // session.
            var profile = _sessionCollection.GetFirstPrioritizedProfile();
            if (profile is not null)
            {
                Log.Info("No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, profile);
            }
        }

        if (CurrentSessionLogic == null)
        {
            // With no current session, neither the idle logic nor any session is processed this
            // pass.
            return false;
        }

        // The idle logic sees all sessions, not only the current one, and runs before the current
        // session is processed.
        await _idleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);
        return true;
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info($"Switching to {profile.ToLogString()}");

        // A fresh source per switch, so AbortProfileSelection only cancels this switch.
        // ProfileSelectionOngoing reads true from here until the finally block clears it.
        _profileSelectionCts = new CancellationTokenSource();

        // Sent after the source exists, so the state reports the selection as ongoing.
        OnSendCurrentState?.Invoke();

        // Captured before the switch, to tell later whether the profile actually changed.
        var lastProfileId = CurrentSessionLogic?.Profile?.ExtractedId;

        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
            // The previous session is suspended without credentials. One ProcessAsync call then
            // lets the suspension take effect before the next session is chosen.
            await CurrentSessionLogic.SuspendAsync(preserveCredentials: false);
            await CurrentSessionLogic.ProcessAsync(currentTime);
        }

        var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

        try
        {
            // Only activate a new profile if we have a active connection.
            CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(
                currentTime.ToDateTimeOffset(),
                _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            // On cancel the assignment never happened, so CurrentSessionLogic still holds the
            // previous session.
            Log.Info("Profile selection was aborted by user. Keeping the previous profile.");

            // It means no previous profile, we just select a new one randomly.
            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                // Picks a session by weight, so a cancelled selection still ends with a session
                // when one exists.
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }
        }
        finally
        {
            // Clearing the field turns AbortProfileSelection into a no-op and ends
            // ProfileSelectionOngoing, unless more selections are queued.
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;

            // Callback to change control tower selection type
            if (CurrentSessionLogic?.Profile?.ExtractedId != null)
            {
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
            }

            // Hide the error message at this moment since we selected a new profile
            // Specifically PortalDenied. Keep license expired error
            if (CurrentSessionLogic?.Profile?.ExtractedId != lastProfileId)
            {
                // A null current session compares as null, not false, so nothing is cleared.
                if (CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
                {
                    CurrentSessionLogic?.ClearLoginErrorMessage();
                }
            }

            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();

            OnFinishProfileSwitch?.Invoke();

            OnSendCurrentState?.Invoke();
        }

        // If the selected session was suspended, resume it.
        if (CurrentSessionLogic?.IsSuspended == true)
        {
            Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
            CurrentSessionLogic.Resume();
        }

        Log.Info(
            $"Switched to {(CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]")}.");
    }

    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        // A newly created session is wrapped in a one-element list, so selection treats it as a
        // group of one.
        return _sessionCollection.TryGetSessionLogics(profile, out var sessionLogics)
            ? sessionLogics
            : new List<ISessionLogic>(1) { await CreateSessionLogicAsync(profile) };
    }

    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        // Keeps at most one session per profile. A duplicate is dropped without being disposed.
        if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
        {
            return;
        }

        SessionLogics.Add(sessionLogic);
    }

    /// <summary>
    /// Returns the session for the given profile. If the session logic does not exist,
    /// create a new session and put it into the pool.
    /// </summary>
    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        // Returns the existing session instead of creating a second one for the same profile.
        if (_sessionCollection.TryGetSessionLogic(profile, out var existingSessionLogic))
        {
            Log.Warn($"Session for {profile.ToLogString()} already exists ");
            return existingSessionLogic;
        }

        Log.Info($"Creating session for {profile.ToLogString()}.");
        var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(sessionLogic);
        return sessionLogic;
    }

    private void RemoveSession(ISessionLogic session)
    {
        Log.Info($"Removing session {session.Profile.ToLogString()}.");

        // An unknown session is neither disposed nor announced.
        var success = SessionLogics.Remove(session);
        if (!success)
        {
            Log.Info("Could not find the session.");
            return;
        }

        if (session == CurrentSessionLogic)
        {
            // The current session is cleared before the replacement is queued. The queued
            // selection is handled by the selection loop in ProcessAsync.
            CurrentSessionLogic = null;

            // Select a new one
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }

        // Disposed only after it has left the list and stopped being current.
        session.Dispose();

        // Send a notification to program
        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        await (CurrentSessionLogic?.SuspendAsync(preserveCredentials: false) ?? Task.CompletedTask);
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    public void Logout(bool removeCredentials, ErrorMessage errorMessage)
    {
        // OnFinishProfileSwitch is raised even when there is no current session.
        CurrentSessionLogic?.Logout(removeCredentials, errorMessage);

        // Callback to change control tower selection type
        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        // Requires a current session.
        await CurrentSessionLogic!.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
    }

    public void RemoveProfileConfigurationUserAction()
    {
        // Requires a current session.
        CurrentSessionLogic!.AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
    }

    public event Action? OnSendCurrentState;
    public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;

    public event Action<string>? OnProfileSelected;

    public void Dispose()
    {
        _sessionCollection.ClearSessions();
    }
}
