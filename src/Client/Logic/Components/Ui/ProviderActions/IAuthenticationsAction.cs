/*
 * Read-write credential flags, which LoginActionExtensions tests for by type.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }
    bool UseStoredCredentials { get; set; }
    bool AutoLoginOngoing { get; set; }
}
