namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A gateway remedy that asks the user; the gateway's action identifier (if any) becomes the remedy's id.
/// </summary>
public abstract class RemedyRequest
{
    protected RemedyRequest(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId)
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
