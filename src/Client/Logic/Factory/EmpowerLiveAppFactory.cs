using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes one EmpowerLiveApp per UI connection, all on the same StatusProvider.
/// </summary>
public class EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
{
    public EmpowerLiveApp Create(ITextMessageCommunication communication)
    {
        return new EmpowerLiveApp(communication, statusProvider, isWeb);
    }
}
