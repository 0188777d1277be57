namespace Shared.Client.App.Interfaces;

/// <summary>
/// What the host platform offers the client.
/// </summary>
public interface IPlatformTools
{
    bool ShouldIBeRunning { get; }
    bool Pause { set; }
    void ClearCookies();
}
