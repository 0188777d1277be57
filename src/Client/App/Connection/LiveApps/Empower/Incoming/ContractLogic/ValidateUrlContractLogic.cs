using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Utility.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Checks a profile URL without adding it: a safe URL (EvsatixUrlValidator) in the profile URL format.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var error = EvsatixUrlValidator.IsSafeUrl(Contract.Url)
            ? statusProvider.SetupLogic.ValidateUrl(Contract.Url)
            : new ErrorMessage(DisplayMessages.InvalidProfileUrl);
        return new UrlValidationContract { Valid = error == null, ErrorMessage = error?.Message };
    }
}
