/*
 * UI call that fills the pending certificate login action with the chosen certificate and starts
 * the sign-in.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the user certificate with this thumbprint.
/// </summary>
public class LoginCertificateContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // withProcessing keeps its default of true, so SubmitWithLinks marks the action as
        // processing and the sign-in starts.
        return SubmitLogin<CertificateLoginAction>(statusProvider, action =>
        {
            action.SetCertificateThumbprint(Contract.Thumbprint);
            // Whether the PIN is cached comes from the app settings, not from the UI's contract.
            action.UsePinCaching = statusProvider.AppSettings.PinCaching;
        });
    }
}
