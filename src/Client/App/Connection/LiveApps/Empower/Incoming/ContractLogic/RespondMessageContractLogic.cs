/*
 * Acknowledges a gateway message that was shown to the user.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user read a gateway's message.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Only the action type and the id go to Respond; no field is set on the
        // DisplayMessageAction.
        return Respond<DisplayMessageAction>(statusProvider, Contract.Id);
    }
}
