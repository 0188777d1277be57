using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Debug;
using Shared.Debug;

namespace Shared.Client.Logic.Extensions;

/// <summary>
/// Picks the session to make current among the sessions of one profile group.
/// </summary>
public static class SessionLogicListExtensions
{
    /// <summary>
    /// A session marked unavailable longer ago than this counts as available again.
    /// </summary>
    private static readonly TimeSpan RetryUnavailableAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A single session is returned as it is. In a group, the sessions not marked unavailable (or
    /// marked long enough before now) are tried in weighted random order, then the others, oldest
    /// mark first; the first whose controller answers wins, and the last resort is a pick on
    /// weight. Throws OperationCanceledException when cancelled.
    /// </summary>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (sessionLogics.Count <= 1)
        {
            return sessionLogics.FirstOrDefault();
        }

        var random = new Random();
        var available = sessionLogics.Where(s => s.UnavailableAt == DateTimeOffset.MinValue || now - s.UnavailableAt > RetryUnavailableAfter).ToList();
        var candidates = new List<ISessionLogic>();
        while (available.Count > 0)
        {
            var next = available.SelectSessionLogicOnWeight(random);
            available.Remove(next);
            candidates.Add(next);
        }

        candidates.AddRange(sessionLogics.Except(candidates).OrderBy(s => s.UnavailableAt));

        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await candidate.IsReachableAsync(cancellationToken))
            {
                return candidate;
            }

            Log.Info($"The controller of {candidate.Profile.ToLogString()} does not answer.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        return sessionLogics.SelectSessionLogicOnWeight(random);
    }

    /// <summary>
    /// Weighted random pick: a session with weight 4 is chosen twice as often as one with weight
    /// 2. Sessions with no positive weight (fallbacks) are only chosen when no other is left, then
    /// uniformly. Null for an empty list.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        var weighted = sessionLogics.Where(s => (s.Profile.Grouping?.Weight ?? 0) > 0).ToList();
        if (weighted.Count == 0)
        {
            return sessionLogics.Count == 0 ? null : sessionLogics[random.Next(sessionLogics.Count)];
        }

        var pick = random.Next(weighted.Sum(s => s.Profile.Grouping.Weight));
        foreach (var session in weighted)
        {
            pick -= session.Profile.Grouping.Weight;
            if (pick < 0)
            {
                return session;
            }
        }

        return weighted[^1];
    }
}
