/*
 * Combines the consumer and session views and adds queuing and removing of requests.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IActionCenter : IActionCenterConsumer, IActionCenterSession
{
    void RequestNewInput(IAction action);
    void RemoveRequest(IAction action, bool silent = false);
}
