using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user approved the client: the approval is kept in the settings (HasUserApproval) and shown in the
/// model. Returns the stored approval.
/// </summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogic<VerifyUserApprovalContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var settings = statusProvider.SetupLogic.SettingsManager;
        if (!settings.HasUserApproval)
        {
            Log.Info("The user approved the client.");
            settings.HasUserApproval = true;
            statusProvider.SendCurrentState();
        }

        return settings.HasUserApproval;
    }
}
