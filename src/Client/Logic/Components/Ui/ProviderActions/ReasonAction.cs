using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway asks the user for a reason before granting access; the UI answers with Reason and Submit.
/// </summary>
public class ReasonAction(RemedyProperties remedyProperties, string message, string groupId)
    : UserAction(remedyProperties.Id, message, remedyProperties, groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string Reason { get; set; }

    public override string Type => "reason";
}
