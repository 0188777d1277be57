using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;

namespace Shared.Client.Service;

/// <summary>
/// Makes the UI listener on socketPath (e.g. DIR/ui.sock); each listener serves EmpowerLiveApps on statusProvider.
/// </summary>
public class UiServiceListenerFactory(string socketPath, StatusProvider statusProvider, bool isWeb) : IServiceListenerFactory
{
    public IServiceListener CreateServiceListener()
    {
        return new UiServiceListener(socketPath, new EmpowerLiveAppFactory(statusProvider, isWeb));
    }
}
