using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles, their sessions and the current one, plus the queues of profile additions,
/// selections and session removals that SessionCollectionLogic applies on its next pass. The
/// queues and the profile list may be written from any thread; the sessions belong to the
/// business-logic thread.
/// </summary>
public class SessionCollection
{
    private readonly List<Profile> _profiles = new();
    private readonly ConcurrentQueue<Profile> _additions = new();
    private readonly ConcurrentQueue<Profile> _selections = new();
    private readonly ConcurrentQueue<Profile> _removals = new();
    private ISessionLogic _currentSessionLogic;

    /// <summary>
    /// Raised with the incoming session before it becomes current.
    /// </summary>
    public event Action<ISessionLogic> OnSessionChanging;

    /// <summary>
    /// Raised when a profile selection is queued.
    /// </summary>
    public event Action OnStartProfileSwitch;

    public List<ISessionLogic> SessionLogics { get; } = new();

    public ISessionLogic CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (value == _currentSessionLogic)
            {
                return;
            }

            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public IEnumerable<Profile> Profiles
    {
        get
        {
            lock (_profiles)
            {
                return _profiles.ToList();
            }
        }
    }

    /// <summary>
    /// The profile last queued for selection, or the current session's profile.
    /// </summary>
    public Profile SelectedProfile => _selections.LastOrDefault() ?? _currentSessionLogic?.Profile;

    public Profile FindProfile(string id)
    {
        lock (_profiles)
        {
            return _profiles.FirstOrDefault(p => p.ExtractedId == id);
        }
    }

    /// <summary>
    /// Adds the profile (replacing one with the same id) and queues the creation of its session.
    /// </summary>
    public void QueueSessionAddition(Profile profile)
    {
        lock (_profiles)
        {
            _profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
            _profiles.Add(profile);
        }

        _additions.Enqueue(profile);
    }

    public void QueueSessionSelection(Profile profile)
    {
        if (profile == null)
        {
            return;
        }

        _selections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    /// <summary>
    /// Drops the profile and queues the removal of its session.
    /// </summary>
    public void QueueSessionRemoval(Profile profile)
    {
        lock (_profiles)
        {
            _profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
        }

        _removals.Enqueue(profile);
    }

    public bool HasQueuedSessionSelections() => !_selections.IsEmpty;

    /// <summary>
    /// The sessions of the profile's group, or the profile's own session when it has no group.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = profile.Grouping == null
            ? SessionLogics.Where(s => s.Profile.ExtractedId == profile.ExtractedId).ToList()
            : SessionLogics.Where(s => s.Profile.Grouping?.Name == profile.Grouping.Name).ToList();
        return sessionLogics.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.FirstOrDefault(s => s.Profile.ExtractedId == profile.ExtractedId);
        return sessionLogic != null;
    }

    /// <summary>
    /// Removed profiles without a session are skipped.
    /// </summary>
    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic)
    {
        sessionLogic = null;
        while (_removals.TryDequeue(out var profile))
        {
            if (TryGetSessionLogic(profile, out sessionLogic))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Profiles removed since they were queued are skipped.
    /// </summary>
    public bool TryDequeueSessionAddition(out Profile profile) => TryDequeueKnown(_additions, out profile);

    public bool TryDequeueSessionSelection(out Profile profile) => TryDequeueKnown(_selections, out profile);

    /// <summary>
    /// The profile to fall back on: another profile of the excluded profile's group first, then
    /// grouped profiles by weight, then the others in the order they were added.
    /// </summary>
    public Profile GetFirstPrioritizedProfile(Profile excludedProfile = null)
    {
        var candidates = Profiles.Where(p => p.ExtractedId != excludedProfile?.ExtractedId).ToList();
        var excludedGroup = excludedProfile?.Grouping?.Name;
        return candidates
            .OrderByDescending(p => excludedGroup != null && p.Grouping?.Name == excludedGroup)
            .ThenByDescending(p => p.Grouping != null)
            .ThenByDescending(p => p.Grouping?.Weight ?? 0)
            .FirstOrDefault();
    }

    /// <summary>
    /// Disposes every session and leaves no session current.
    /// </summary>
    public void ClearSessions()
    {
        CurrentSessionLogic = null;
        foreach (var sessionLogic in SessionLogics.ToList())
        {
            sessionLogic.Dispose();
        }

        SessionLogics.Clear();
    }

    private bool TryDequeueKnown(ConcurrentQueue<Profile> queue, out Profile profile)
    {
        while (queue.TryDequeue(out profile))
        {
            if (FindProfile(profile.ExtractedId) is { } known)
            {
                profile = known;
                return true;
            }
        }

        return false;
    }
}
