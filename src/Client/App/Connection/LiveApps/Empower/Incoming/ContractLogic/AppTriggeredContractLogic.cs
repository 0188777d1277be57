using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user started the app shortcut with this id.
/// </summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogic<AppTriggeredContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return WithActionCenter(statusProvider, actionCenter => actionCenter.AppTriggered(Contract.Id));
    }
}
