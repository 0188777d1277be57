/*
 * Renews the sign-in for a pending token renewal with the user's certificate and its PIN.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renew the sign-in with the user certificate and its PIN.
/// </summary>
public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : ContractLogic<RespondCertificatePinContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // The callback copies the PIN onto the TokenRenewalAction; the same contract type also
        // carries the certificate PIN for a gateway password request.
        return Respond<TokenRenewalAction>(statusProvider, Contract.Id, action => action.Pin = Contract.Pin);
    }
}
