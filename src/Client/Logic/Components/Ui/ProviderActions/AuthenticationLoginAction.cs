/*
 * Base for login actions that carry shared remember-me, stored-credential and auto-login flags.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
{
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
    public bool AutoLoginOngoing { get; set; }
}
