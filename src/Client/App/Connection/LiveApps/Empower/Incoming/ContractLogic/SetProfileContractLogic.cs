using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Switches to the profile with this id; false when there is no such profile.
/// </summary>
public class SetProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        if (statusProvider.SetupLogic.FindProfile(Contract.Profile) == null)
        {
            Log.Warn($"Unknown profile '{Contract.Profile}'.");
            return false;
        }

        statusProvider.SwitchProfile(Contract.Profile);
        return true;
    }
}
