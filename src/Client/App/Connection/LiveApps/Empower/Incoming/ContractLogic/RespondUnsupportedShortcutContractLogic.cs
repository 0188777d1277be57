using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user read that an app shortcut cannot be opened here: the notice goes.
/// </summary>
public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = statusProvider.GetUserActionFromId(Contract.Id);
        return action is { NotSupported: true } && WithActionCenter(statusProvider, actionCenter => actionCenter.RemoveRequest(action));
    }
}
