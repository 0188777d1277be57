/*
 * Passes the password the user typed to a pending gateway password request.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The password a gateway's password request asked for.
/// </summary>
public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // The callback copies Contract.Password onto the EnterPasswordCredentialsAction for that
        // id; a password that the JSON omits is copied as null.
        return Respond<EnterPasswordCredentialsAction>(statusProvider, Contract.Id, action => action.Password = Contract.Password);
    }
}
