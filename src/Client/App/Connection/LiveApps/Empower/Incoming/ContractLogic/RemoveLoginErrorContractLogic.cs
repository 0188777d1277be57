using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Clears the sign-in errors the UI has shown: those of the pending login actions, the session's and
/// the profile error.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        foreach (var action in statusProvider.GetPendingConsumerActions().OfType<LoginAction>())
        {
            action.RemoveErrorMessage();
        }

        if (statusProvider.SessionDetailsHandler.SessionDetails.ErrorMessage != null)
        {
            statusProvider.SessionDetailsHandler.Update(details => details.ErrorMessage = null);
        }

        statusProvider.SetupLogic.ClearErrorMessage();
        statusProvider.SendCurrentState();
        return true;
    }
}
