using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// What a web UI reports about its system, for the device claims.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : ContractLogic<SetSystemInformationContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, Contract.Browser?.Version, Contract.DeviceId, Contract.Browser, Contract.Host);
        return true;
    }
}
