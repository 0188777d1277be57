/*
 * UI call that chooses push approval for the pending on-boarding two-factor sign-in.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Asks for a push approval during the on-boarding two-factor sign-in.
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Push selects the method and WaitingPush marks the approval as awaited. Both are set
        // before the default submit with processing starts the sign-in.
        return SubmitLogin<OnBoardingOtpAction>(statusProvider, action =>
        {
            action.Push = true;
            action.WaitingPush = true;
        });
    }
}
