/*
 * Platform tools that keep running unless paused and ignore cookie clearing.
 */
namespace Shared.Client.App.Interfaces;

public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => !Pause;
    public bool Pause { get; set; }
    public void ClearCookies()
    {
    }
}
