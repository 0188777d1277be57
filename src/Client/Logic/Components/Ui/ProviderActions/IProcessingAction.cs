/*
 * An action with a settable Processing flag and an event raised when processing is done.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface IProcessingAction : IAction
{
    bool Processing { get; set; }
    event ProcessingDoneDelegate OnProcessingDone;
}
