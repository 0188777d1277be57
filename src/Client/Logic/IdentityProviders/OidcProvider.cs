/*
 * Holds an OpenID Connect provider's endpoint settings from the controller and the tokens a
 * handler sets on it, and passes the id token and user name into the authentication request.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An OpenID Connect identity provider: the OidcHandler gets an id token (through the browser, or with the
/// refresh token) that signs in once.
/// </summary>
public class OidcProvider : IdentityProvider
{
    public OidcProvider(ProviderNameObject providerNameObject) : base(providerNameObject)
    {
        // Settings are read through UpdateDetails, so construction and later refreshes apply the
        // same defaults.
        UpdateDetails(providerNameObject);
    }

    public string IdToken { get; set; }
    public string RefreshToken { get; set; }
    public string Username { get; set; }

    /// <summary>
    /// The authorization endpoint.
    /// </summary>
    public string RedirectUrl { get; private set; }

    public string TokenUrl { get; private set; }
    public string ClientId { get; private set; }
    public string Scope { get; private set; }

    /// <summary>
    /// Only the id token counts, so a refresh token alone gives false.
    /// </summary>
    public bool HasTokens => !string.IsNullOrEmpty(IdToken);

    public override bool RequireUiAction => true;

    public void UpdateDetails(ProviderNameObject providerNameObject)
    {
        RedirectUrl = providerNameObject.RedirectUrl;
        TokenUrl = providerNameObject.TokenUrl;
        ClientId = providerNameObject.ClientId;
        // A null or empty scope falls back to "openid"; a given scope is kept as it is.
        Scope = string.IsNullOrEmpty(providerNameObject.Scope) ? "openid" : providerNameObject.Scope;
    }

    public override void DiscardToken(bool discardCredentials = false)
    {
        // The id token is always cleared, while the refresh token survives unless credentials are
        // discarded too.
        IdToken = null;
        if (discardCredentials)
        {
            RefreshToken = null;
        }
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.IdToken = IdToken;
        contract.Username = Username;
    }
}
