using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Whether stored credentials are kept when the user signs out.
/// </summary>
public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : ContractLogic<SetKeepCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetKeepCredentials(Contract.KeepCredentials);
        return true;
    }
}
