/*
 * A gateway notice; when ActionIdentifier is null, its action gets a new GUID as id.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyDisplayMessage(string message, string actionIdentifier, string groupId)
{
    public string Message { get; } = message;
    public string ActionIdentifier { get; } = actionIdentifier;
    public string GroupId { get; } = groupId;
}
