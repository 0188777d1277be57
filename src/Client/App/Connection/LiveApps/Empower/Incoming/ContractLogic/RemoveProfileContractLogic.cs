/*
 * Removes the profile that the contract's id names, then sends the UI a fresh state; an unknown id
 * is refused with a warning and false.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Forgets the profile with this id, its credentials and its session.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var profile = statusProvider.SetupLogic.FindProfile(Contract.Profile);
        if (profile == null)
        {
            Log.Warn($"Unknown profile '{Contract.Profile}'.");
            return false;
        }

        // Blocks until the removal finishes, so the state is only sent after it has completed; an
        // exception from the removal surfaces unwrapped through GetResult.
        statusProvider.SetupLogic.RemoveProfileAsync(profile).GetAwaiter().GetResult();
        statusProvider.SendCurrentState();
        return true;
    }
}
