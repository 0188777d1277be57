/*
 * UI call that passes the on-boarding one-time code to the pending two-factor action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The one-time code of the on-boarding two-factor sign-in.
/// </summary>
public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // The contract's Pin field carries the code, and the default withProcessing starts the
        // sign-in.
        return SubmitLogin<OnBoardingOtpAction>(statusProvider, action => action.Otp = Contract.Pin);
    }
}
