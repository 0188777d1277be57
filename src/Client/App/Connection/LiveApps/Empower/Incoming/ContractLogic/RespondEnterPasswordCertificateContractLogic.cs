/*
 * Tells a pending gateway password request to go ahead with the user's certificate.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answer a gateway's password request with the user certificate.
/// </summary>
public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // No callback, so nothing is set on the action: choosing EnterPasswordCertificateAction is
        // itself the answer, while the PIN variant also sets Pin.
        return Respond<EnterPasswordCertificateAction>(statusProvider, Contract.Id);
    }
}
