/*
 * Cancels a pending reconnect-with-fallback-profile request when the UI declines it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user declines reconnecting with the fallback profile.
/// </summary>
public class RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // The && short-circuits: an id that is unknown or belongs to another action type yields
        // false, and nothing is cancelled.
        return statusProvider.GetUserActionFromId(Contract.Id) is ReconnectFallbackProfileAction && CancelUserAction(statusProvider, Contract.Id);
    }
}
