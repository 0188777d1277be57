/*
 * Contract for opening an app from a URI, given its source.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IAppLauncher
{
    void Launch(string uri, string source);
}
