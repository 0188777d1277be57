/*
 * Renews the sign-in for a pending token renewal with the user's password.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The password to renew the sign-in with.
/// </summary>
public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // The callback copies Contract.Password onto the TokenRenewalAction;
        // RespondEnterPasswordContractLogic uses the same contract type but writes to an
        // EnterPasswordCredentialsAction.
        return Respond<TokenRenewalAction>(statusProvider, Contract.Id, action => action.Password = Contract.Password);
    }
}
