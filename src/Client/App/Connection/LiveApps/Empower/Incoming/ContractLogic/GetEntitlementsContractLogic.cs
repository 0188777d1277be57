/*
 * UI call that returns the current session's entitlements together with the stored app shortcuts.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The current session's entitlements and app shortcuts.
/// </summary>
public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Unlike most calls, which answer true or false, this returns a contract object, and that
        // object is the reply the UI receives.
        return new EntitlementsContract
        {
            Entitlements = EntitlementModel.From(statusProvider),
            AppShortcuts = statusProvider.AppShortcutStore.Apps
        };
    }
}
