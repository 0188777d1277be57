/*
 * Platform tools that always run, ignore Pause and clear no cookies.
 */
namespace Shared.Client.App.Interfaces;

public class NullPlatformTools : IPlatformTools
{
    public virtual void ClearCookies()
    {
    }

    public bool ShouldIBeRunning => true;
    public bool Pause { set { } }
}
