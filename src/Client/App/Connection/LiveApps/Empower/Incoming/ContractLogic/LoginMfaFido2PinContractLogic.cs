/*
 * Answers the pending on-boarding two-factor sign-in with the FIDO2 key and the PIN the UI sent,
 * and submits it as processing so the sign-in starts.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The PIN of the FIDO2 key during the on-boarding two-factor sign-in.
/// </summary>
public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // SubmitLogin fills the last pending OnBoardingOtpAction; with none waiting it changes
        // nothing and returns false.
        return SubmitLogin<OnBoardingOtpAction>(statusProvider, action =>
        {
            action.FIDO2 = true;
            action.Fido2Pin = Contract.Pin;
        });
    }
}
