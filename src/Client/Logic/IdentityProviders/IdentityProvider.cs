using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// The identity provider of a profile: it holds what the user authenticates with and puts it into the
/// controller's authentication request.
/// </summary>
public abstract class IdentityProvider
{
    protected IdentityProvider(ProviderNameObject providerNameObject)
    {
        Name = providerNameObject.Name;
    }

    public string Name { get; }

    /// <summary>
    /// True when a new claims token needs the user (a password, a PIN, a browser sign-in).
    /// </summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>
    /// Drops the one-time token after it was used; discardCredentials also drops what would sign in again
    /// (after the controller rejected it).
    /// </summary>
    public abstract void DiscardToken(bool discardCredentials = false);

    public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = new LoginContract
        {
            ProviderName = Name,
            DeviceId = deviceInfo?.DeviceId,
            Hostname = deviceInfo?.MachineName,
            Platform = deviceInfo?.Platform
        };
        FillAuthenticationContract(contract);
        return contract;
    }

    protected abstract void FillAuthenticationContract(LoginContract contract);

    /// <summary>
    /// The provider for the controller's Type: Saml, Oidc, Certificate; anything else signs in with credentials.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerNameObject)
    {
        return providerNameObject.Type?.ToLowerInvariant() switch
        {
            "saml" => new SamlProvider(providerNameObject),
            "oidc" => new OidcProvider(providerNameObject),
            "certificate" => new CertificateProvider(providerNameObject),
            _ => new CredentialProvider(providerNameObject)
        };
    }

    public override string ToString() => $"{GetType().Name} '{Name}'";
}
