/*
 * Sends a typed one-time code to a pending second-factor request.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The one-time code a second-factor request asked for.
/// </summary>
public class RespondMfaContractLogic(RespondMfaContract contract) : ContractLogic<RespondMfaContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // The contract's field is named Pin but lands in OtpAction.Otp; the FIDO2 PIN variant uses
        // the same contract type and writes Fido2Pin instead.
        return Respond<OtpAction>(statusProvider, Contract.Id, action => action.Otp = Contract.Pin);
    }
}
