namespace Shared.Client.Events
{
    /// <summary>
    /// The connection state of a session as the UI shows it.
    /// </summary>
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        Connected,
        SessionExpiring,
        SessionExpired,
        Disconnecting,
        Disconnected
    }
}
