using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller wants a second factor while the claims token is renewed. Exactly one callback ends it:
/// NewClaimsToken (accepted), AuthenticationExpired (the first step expired: authenticate again), FatalError or
/// CollectiveFailover (controller unreachable).
/// </summary>
public class RenewalMfaConsumable(
    string mfaMessage,
    System.Action<PostAuthenticationResponse> newClaimsToken,
    System.Action authenticationExpired,
    System.Action fatalError,
    System.Action collectiveFailover) : IConsumable
{
    public string MfaMessage { get; } = mfaMessage;
    public System.Action<PostAuthenticationResponse> NewClaimsToken { get; } = newClaimsToken;
    public System.Action AuthenticationExpired { get; } = authenticationExpired;
    public System.Action FatalError { get; } = fatalError;
    public System.Action CollectiveFailover { get; } = collectiveFailover;
}
