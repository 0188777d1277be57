using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stops the automatic sign-in; the user signs in by hand.
/// </summary>
public class CancelAutoLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.ShouldAutoLogin = false;
        return WithActionCenter(statusProvider, actionCenter => actionCenter.CancelAutoLogin());
    }
}
