using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Adds the profile of a profile URL and selects it (autoLogin: sign in at once when possible).
/// A bad URL returns false and shows its error in the model.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var error = statusProvider.SetupLogic.AddProfileAsync(Contract.Url).GetAwaiter().GetResult();
        if (error != null)
        {
            Log.Warn($"Profile URL refused: {error}");
            statusProvider.SendCurrentState();
            return false;
        }

        if (Contract.AutoLogin)
        {
            statusProvider.ShouldAutoLogin = true;
        }

        statusProvider.SendCurrentState();
        return true;
    }
}
