/*
 * UI call that passes the certificate PIN, or the user's refusal to give it, to the waiting
 * certificate login action.
 */
using System.Net;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The PIN of the chosen certificate, or (CancelPin) the user declined to give it.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // With withProcessing false the PIN goes only to the waiting handler; no new sign-in
        // starts.
        return SubmitLogin<CertificateLoginAction>(statusProvider, action =>
        {
            // A cancel takes precedence over the PIN, and any PIN sent with it is ignored.
            if (Contract.CancelPin)
            {
                action.SetCancelPin();
                return;
            }

            action.CancelPinUi = false;
            // NetworkCredential turns the PIN string into a SecureString; its empty user name is
            // never read.
            action.Pin = new NetworkCredential("", Contract.Pin).SecurePassword;
        }, withProcessing: false);
    }
}
