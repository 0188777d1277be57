/*
 * Accepts a pending profile configuration update sent by the controller.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user accepts the controller's new profile configuration.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // No callback: the ProfileConfigurationUpdateAction is answered by its type and id alone,
        // without any field being set on it.
        return Respond<ProfileConfigurationUpdateAction>(statusProvider, Contract.Id);
    }
}
