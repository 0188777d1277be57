namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyEnterPassword
{
    public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        remedyProperties.SetActionIdentifier(actionIdentifier);
        GroupId = groupId;
    }

    public string Message { get; }
    public RemedyProperties RemedyProperties { get; }
    public string GroupId { get; }
}
