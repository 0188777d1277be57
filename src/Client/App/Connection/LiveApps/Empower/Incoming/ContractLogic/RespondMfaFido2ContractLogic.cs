/*
 * Answers a second-factor request with the FIDO2 key and no further input.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answer a second-factor request with the FIDO2 key.
/// </summary>
public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // This uses the same OtpAction as the code, push and PIN answers, but with no callback, so
        // none of Otp, Fido2Pin or Push is set.
        return Respond<OtpAction>(statusProvider, Contract.Id);
    }
}
