using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stops waiting for the profile being selected; the previous one stays.
/// </summary>
public class AbortProfileSelectionContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        return true;
    }
}
