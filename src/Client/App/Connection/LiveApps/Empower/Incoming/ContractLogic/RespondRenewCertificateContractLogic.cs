/*
 * Renews the sign-in for a pending token renewal with the user's certificate.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renew the sign-in with the user certificate.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // No callback, so no password or PIN goes on the TokenRenewalAction;
        // RespondRenewExternalContractLogic makes exactly the same call.
        return Respond<TokenRenewalAction>(statusProvider, Contract.Id);
    }
}
