/*
 * User action of type enterPasswordCredentials. The entered value is kept in Password, and
 * ToString masks it as *** so it never reaches logs.
 */
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction(RemedyProperties remedyProperties, string message)
    : UserAction(remedyProperties.Id, message, remedyProperties)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string? Password { get; set; }

    public override string ToString()
    {
        return $"{nameof(RemedyProperties)}: {RemedyProperties}, Message: {Message}, Password: ***";
    }

    public override string Type => "enterPasswordCredentials";
}
