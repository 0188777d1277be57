using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Makes the browser sign-in handler of an external identity provider (SAML, OIDC).
/// </summary>
public class ProviderHandlerFactory(IActionCenter actionCenter, ISecureStorage secureStorage)
{
    /// <summary>
    /// Null for providers that sign in without a browser (credentials, certificate).
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider provider)
    {
        return provider switch
        {
            SamlProvider samlProvider => new SamlHandler(samlProvider, actionCenter),
            OidcProvider oidcProvider => new OidcHandler(oidcProvider, actionCenter, secureStorage),
            _ => null
        };
    }
}
