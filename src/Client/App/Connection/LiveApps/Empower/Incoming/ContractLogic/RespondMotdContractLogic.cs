using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user read the message of the day: it goes and is not shown again.
/// </summary>
public class RespondMotdContractLogic(MessageOfTheDayContract contract) : ContractLogic<MessageOfTheDayContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        if (statusProvider.GetUserActionFromId(Contract.Id) is not MessageOfTheDayAction)
        {
            return false;
        }

        return WithActionCenter(statusProvider, actionCenter => actionCenter.ConfirmMessageOfTheDay(Contract.Id, hideMessage: true));
    }
}
