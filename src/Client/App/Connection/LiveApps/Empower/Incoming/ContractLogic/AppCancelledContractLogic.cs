using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The app with this id was cancelled; its dismissable user action goes.
/// </summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogic<AppCancelledContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return WithActionCenter(statusProvider, actionCenter => actionCenter.AppCancelled(Contract.Id));
    }
}
