/*
 * UI call that asks the pending certificate login action to read the user certificates again.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Reads the user certificates again.
/// </summary>
public class LoginCertificateRefreshLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Submitted without processing, so the handler only reloads the list and no sign-in
        // starts; false when no certificate login is pending.
        return SubmitLogin<CertificateLoginAction>(statusProvider, action => action.Refresh = true, withProcessing: false);
    }
}
