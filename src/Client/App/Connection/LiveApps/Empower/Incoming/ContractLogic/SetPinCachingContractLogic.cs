using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Whether certificate PINs are cached; turning it off forgets the cached PIN.
/// </summary>
public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogic<SetPinCachingContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetPinCaching(Contract.PinCaching);
        return true;
    }
}
