using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user left this user action (one this client cannot carry out is removed).
/// </summary>
public class DeactivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return WithActionCenter(statusProvider, actionCenter => actionCenter.DeactivateAction(Contract.Id));
    }
}
