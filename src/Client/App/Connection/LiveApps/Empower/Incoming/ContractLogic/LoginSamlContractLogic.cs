using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the external (SAML or OIDC) sign-in; the link reaches this UI as samlLink / webLink.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : ContractLogic<LoginSamlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return SubmitLogin<ExternalLoginAction>(statusProvider, action =>
        {
            action.SwitchUser = Contract.SwitchUser;
            action.LiveAppInstance = Contract.LiveAppInstance;
        });
    }
}
