/*
 * User action of type enterPasswordExternal that carries its remedy properties, a message and a
 * Name.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction(RemedyProperties remedyProperties, string message, string name)
    : UserAction(remedyProperties.Id, message, remedyProperties)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string Name { get; } = name;

    public override string Type => "enterPasswordExternal";
}
