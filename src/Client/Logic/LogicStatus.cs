namespace Shared.Client.Logic;

/// <summary>
/// Whether a polled logic still has work to do (Working) or is in sync and waiting (Idle).
/// </summary>
public enum LogicStatus
{
    Working,
    Idle
}
