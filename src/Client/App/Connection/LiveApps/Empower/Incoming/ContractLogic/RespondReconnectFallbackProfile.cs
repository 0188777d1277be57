/*
 * Accepts the pending reconnect with the fallback profile.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user accepts reconnecting with the fallback profile.
/// </summary>
public class RespondReconnectFallbackProfile(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // RespondCancelReconnectFallbackProfile checks the type itself and then cancels; this
        // class instead hands the ReconnectFallbackProfileAction type and the id to Respond and
        // sets no field.
        return Respond<ReconnectFallbackProfileAction>(statusProvider, Contract.Id);
    }
}
