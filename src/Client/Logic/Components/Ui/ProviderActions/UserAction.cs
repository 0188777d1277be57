using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action with an id and a message. A dismissable action leaves the ActionCenter when its app is cancelled;
/// the remedy prompts are, the plain messages are not. Subclasses that answer a remedy keep its properties
/// themselves.
/// </summary>
public abstract class UserAction : Action, IUserAction
{
    protected UserAction(string id, string message, RemedyProperties remedyProperties, string groupId = null, bool dismissable = true)
    {
        Id = id;
        Message = message;
        Dismissable = dismissable;
        if (!string.IsNullOrEmpty(groupId))
        {
            GroupIds.Add(groupId);
        }
    }

    public string Id { get; }
    public string Message { get; }
    public bool Dismissable { get; }

    /// <summary>
    /// Set when this client cannot carry out the action; deactivating such an action removes it.
    /// </summary>
    public bool NotSupported { get; set; }

    /// <summary>
    /// The action the user has opened (activateUserAction) among the pending ones.
    /// </summary>
    public bool Active { get; private set; }

    public abstract override string Type { get; }

    public void Activate()
    {
        Active = true;
    }

    public void Deactivate()
    {
        Active = false;
    }
}
