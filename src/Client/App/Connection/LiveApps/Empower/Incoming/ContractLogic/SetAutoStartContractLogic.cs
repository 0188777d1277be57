using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Turns starting with the system on or off.
/// </summary>
public class SetAutoStartContractLogic(SetAutoStartContract contract) : ContractLogic<SetAutoStartContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        return true;
    }
}
