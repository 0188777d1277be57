namespace Shared.Client.App.Interfaces;

/// <summary>
/// What the host platform offers the client (lifted from NullPlatformTools and AlwaysOnHeadlessPlatformTools).
/// </summary>
public interface IPlatformTools
{
    bool ShouldIBeRunning { get; }
    bool Pause { set; }
    void ClearCookies();
}
