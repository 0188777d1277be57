using System.Linq;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using UiAction = Shared.Client.Logic.Components.Ui.ProviderActions.Action;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The logic of one UI call: holds the call's contract; Execute does the work against the client and returns
/// the value sent back to the UI (true when done, false when there was nothing to act on).
/// </summary>
public abstract class ContractLogic<T>
{
    protected ContractLogic(T contract)
    {
        Contract = contract;
    }

    protected T Contract { get; }

    public abstract object Execute(StatusProvider statusProvider);

    /// <summary>
    /// Fills and submits the current session's pending login action of this kind. withProcessing marks the
    /// action as processing (a sign-in starts), without it the input only goes to the waiting handler.
    /// </summary>
    protected static bool SubmitLogin<TAction>(StatusProvider statusProvider, System.Action<TAction> fill, bool withProcessing = true)
        where TAction : LoginAction
    {
        var action = statusProvider.GetPendingConsumerActions().OfType<TAction>().LastOrDefault();
        if (action == null)
        {
            Log.Warn($"No pending '{typeof(TAction).Name}' to answer.");
            return false;
        }

        fill(action);
        if (withProcessing)
        {
            action.SubmitWithLinks();
        }
        else
        {
            action.Submit();
        }

        return true;
    }

    /// <summary>
    /// Answers the user action with this id: fills it and submits it.
    /// </summary>
    protected static bool Respond<TAction>(StatusProvider statusProvider, string id, System.Action<TAction> fill = null)
        where TAction : UiAction
    {
        if (statusProvider.GetUserActionFromId(id) is not TAction action)
        {
            Log.Warn($"No pending '{typeof(TAction).Name}' with id '{id}'.");
            return false;
        }

        fill?.Invoke(action);
        action.Submit();
        return true;
    }

    /// <summary>
    /// Cancels the user action with this id (the user declined or went back).
    /// </summary>
    protected static bool CancelUserAction(StatusProvider statusProvider, string id)
    {
        if (statusProvider.GetUserActionFromId(id) is not UiAction action)
        {
            Log.Warn($"No pending user action with id '{id}'.");
            return false;
        }

        action.Cancel();
        return true;
    }

    /// <summary>
    /// Runs the work on the current session's ActionCenter; false when there is no session.
    /// </summary>
    protected static bool WithActionCenter(StatusProvider statusProvider, System.Action<IActionCenter> work)
    {
        var actionCenter = statusProvider.ActionCenter;
        if (actionCenter == null)
        {
            Log.Warn("No current session.");
            return false;
        }

        work(actionCenter);
        return true;
    }
}
