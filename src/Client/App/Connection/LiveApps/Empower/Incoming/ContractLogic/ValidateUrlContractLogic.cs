/*
 * Checks a profile URL and answers with a validation object rather than a bool.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Checks a profile URL without adding it.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var error = statusProvider.SetupLogic.ValidateUrl(Contract.Url);
        // Valid is true exactly when ValidateUrl returned null, and ErrorMessage is then null too;
        // otherwise ErrorMessage carries the error's Message.
        return new UrlValidationContract { Valid = error == null, ErrorMessage = error?.Message };
    }
}
