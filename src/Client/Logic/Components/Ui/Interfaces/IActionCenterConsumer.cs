using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// What the UI side reads from the pending actions (ActionCenter, and StatusProvider for the current session).
/// </summary>
public interface IActionCenterConsumer
{
    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    event SamlLinkDelegate OnSendSamlLink;
    event WeblinkActivatedDelegate OnSendWeblink;
    event SendCurrentStateDelegate OnSendCurrentState;

    AppShortcutStore AppShortcutStore { get; }
    List<IAction> GetPendingConsumerActions();
    IUserAction GetUserActionFromId(string id);
    void SendCurrentState();
}
