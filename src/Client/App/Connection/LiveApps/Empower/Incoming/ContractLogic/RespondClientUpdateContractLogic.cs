/*
 * Marks the client update notice as seen by setting IsInformed on the action with the contract's
 * id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user has seen the client update notice.
/// </summary>
public class RespondClientUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Respond receives the action type and the id, and the callback sets the flag on the
        // NewClientUpdateAction it resolves.
        return Respond<NewClientUpdateAction>(statusProvider, Contract.Id, action => action.IsInformed = true);
    }
}
