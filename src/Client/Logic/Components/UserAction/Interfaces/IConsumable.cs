namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something for the user that UserActionLifeCycleLogic.ConsumeAsync turns into an action.
/// </summary>
public interface IConsumable
{
}
