using System;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Holds a session's details and tells listeners (StatusProvider) when they change.
/// </summary>
public class SessionDetailsHandler
{
    public event Action OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    public void Update(Action<SessionDetails> change)
    {
        change(SessionDetails);
        OnWebStatusUpdated?.Invoke();
    }
}
