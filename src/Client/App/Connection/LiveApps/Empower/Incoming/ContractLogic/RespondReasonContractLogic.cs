using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The reason the user gives for the access a gateway asked about.
/// </summary>
public class RespondReasonContractLogic(RespondReasonContract contract) : ContractLogic<RespondReasonContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return Respond<ReasonAction>(statusProvider, Contract.Id, action => action.Reason = Contract.Reason);
    }
}
