/*
 * UI call that cancels the pending sign-in and reports whether there was one.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Cancels the sign-in in progress (the pending login action).
/// </summary>
public class CancelLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // OfType also matches subclasses of LoginAction, so this takes the most recently listed
        // pending login action of any kind, for example a certificate or credentials action.
        var action = statusProvider.GetPendingConsumerActions().OfType<LoginAction>().LastOrDefault();
        if (action == null)
        {
            Log.Warn("No sign-in to cancel.");
            // False, with a warning logged, tells the UI there was no sign-in to cancel.
            return false;
        }

        action.Cancel();
        return true;
    }
}
