/*
 * UI call that marks a user action as active on the current session's ActionCenter.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user opened this user action.
/// </summary>
public class ActivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return WithActionCenter(statusProvider, actionCenter =>
        {
            actionCenter.ActivateAction(Contract.Id);
            // Sends the updated state right after the activation, so the UI sees the change. With
            // no session the call returns false and nothing is sent.
            actionCenter.SendCurrentState();
        });
    }
}
