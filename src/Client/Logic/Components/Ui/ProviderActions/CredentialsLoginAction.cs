/*
 * On a service response, fills the username and a clone of the stored secure password from the
 * configurator, turns RememberMe on, turns stored-credential use off, and submits.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string? Username { get; set; }
    public SecureBytes? Password { get; set; }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        Credentials? credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;
        Submit();
    }
}
