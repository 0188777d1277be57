using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the FIDO2 key during the on-boarding two-factor sign-in.
/// </summary>
public class LoginMfaFido2ContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return SubmitLogin<OnBoardingOtpAction>(statusProvider, action => action.FIDO2 = true);
    }
}
