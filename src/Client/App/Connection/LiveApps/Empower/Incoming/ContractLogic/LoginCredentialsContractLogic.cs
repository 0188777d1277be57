using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with user name and password (rememberMe: store them), or with the stored credentials.
/// cryptoKey is the app's key for a UI that protects the password on its way. This client sets none and
/// takes the password as typed (over the local socket); with a key set, a typed password is refused rather
/// than sent to the controller as it came.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey)
    : ContractLogic<LoginCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        if (!string.IsNullOrEmpty(cryptoKey) && !Contract.UseStoredCredentials)
        {
            Log.Error("Passwords protected with the app's crypto key are not supported.");
            return false;
        }

        return SubmitLogin<CredentialsLoginAction>(statusProvider, action =>
        {
            action.UseStoredCredentials = Contract.UseStoredCredentials;
            action.RememberMe = Contract.RememberMe;
            if (!Contract.UseStoredCredentials)
            {
                action.Username = Contract.Username;
                action.Password = Contract.Password == null ? null : new SecureBytes(Contract.Password);
            }
        });
    }
}
