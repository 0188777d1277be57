using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Turns the automatic external (SAML/OIDC) sign-in on or off.
/// </summary>
public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogic<SetAutoSamlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        return true;
    }
}
