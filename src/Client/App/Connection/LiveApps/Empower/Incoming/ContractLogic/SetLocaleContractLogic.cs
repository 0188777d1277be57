/*
 * Sets the language of the client's messages and pushes the resulting state to the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The language of the client's messages.
/// </summary>
public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogic<SetLocaleContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale);
        // This runs after SetLocale, so the state goes out only once the locale has changed; the
        // call returns true in every case.
        statusProvider.SendCurrentState();
        return true;
    }
}
