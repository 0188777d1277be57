using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// User name and password. The credentials stay after sign-in (OTP remedies and renewals may send the password
/// again); the password is dropped when the controller rejects it, the user name stays for a renewal.
/// </summary>
public class CredentialProvider(ProviderNameObject providerNameObject) : IdentityProvider(providerNameObject)
{
    public Credentials Credentials { get; set; }

    public override bool RequireUiAction => string.IsNullOrEmpty(Credentials?.Password);

    public override void DiscardToken(bool discardCredentials = false)
    {
        if (discardCredentials)
        {
            Credentials = Credentials == null ? null : new Credentials(Credentials.Username, (string)null);
        }
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
    }
}
