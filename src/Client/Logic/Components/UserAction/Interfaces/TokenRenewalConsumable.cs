namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The claims token must be renewed with the user's help. AuthenticationExpiredAction runs once the user has
/// authenticated again (the identity provider holds fresh credentials/token), so that the controller logic
/// authenticates anew; the controller logic reports the outcome through UserActionLifeCycleLogic.TokenRenewalResult.
/// </summary>
public class TokenRenewalConsumable(System.Action authenticationExpiredAction) : IConsumable
{
    public System.Action AuthenticationExpiredAction { get; } = authenticationExpiredAction;
}
