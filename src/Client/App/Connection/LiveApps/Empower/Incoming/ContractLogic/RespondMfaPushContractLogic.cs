/*
 * Approves a pending second-factor request by push.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answer a second-factor request with a push approval.
/// </summary>
public class RespondMfaPushContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Only the contract's Id is read; the callback sets Push to true on the OtpAction, the
        // action type that the code and FIDO2 answers also use.
        return Respond<OtpAction>(statusProvider, Contract.Id, action => action.Push = true);
    }
}
