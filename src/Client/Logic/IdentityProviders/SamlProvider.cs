using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A SAML 2.0 identity provider: the browser signs in at RedirectUrl and the SAML response (Token) comes back
/// through the SamlHandler. A token is used once.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public SamlProvider(ProviderNameObject providerNameObject) : base(providerNameObject)
    {
        RedirectUrl = providerNameObject.RedirectUrl;
    }

    public string Token { get; set; }
    public string RedirectUrl { get; set; }

    /// <summary>
    /// Known only when the controller named the user (on-boarding).
    /// </summary>
    public string Username { get; set; }

    public override bool RequireUiAction => true;

    public override void DiscardToken(bool discardCredentials = false)
    {
        Token = null;
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.SamlResponse = Token;
        contract.Username = Username;
    }
}
