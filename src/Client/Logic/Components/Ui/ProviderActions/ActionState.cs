/*
 * Lifecycle of an action, and Created, the value 0, is the initial state.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public enum ActionState
{
    Created,
    WaitingForUserInput,
    Submitted,
    Cancelled,
    Finished
}
