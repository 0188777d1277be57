using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of every action in the ActionCenter. The UI answers an action with Submit (OnUserInput) or Cancel
/// (OnCancel); the ActionCenter marks it waiting (WaitForUserInput) and finished (Finish). Every state change
/// raises OnStateChange.
/// </summary>
public abstract class Action : IAction
{
    private ActionState _state;

    public event System.Action OnUserInput;
    public event System.Action OnCancel;
    public event System.Action<ActionState> OnStateChange;

    /// <summary>
    /// The class name without "Action", in camelCase (CredentialsLoginAction -> "credentialsLogin").
    /// </summary>
    public virtual string Type
    {
        get
        {
            var name = GetType().Name;
            if (name.EndsWith("Action") && name.Length > "Action".Length)
            {
                name = name[..^"Action".Length];
            }
            return char.ToLowerInvariant(name[0]) + name[1..];
        }
    }

    public ActionState State
    {
        get => _state;
        private set
        {
            _state = value;
            OnStateChange?.Invoke(value);
        }
    }

    public ErrorMessage ErrorMessage { get; set; }
    public ErrorMessage LogoutErrorMessage { get; set; }

    /// <summary>
    /// Actions sharing a group id are alternatives: removing one removes the others.
    /// </summary>
    public List<string> GroupIds { get; } = new();

    public void WaitForUserInput()
    {
        State = ActionState.WaitingForUserInput;
    }

    public void Submit()
    {
        State = ActionState.Submitted;
        OnUserInput?.Invoke();
    }

    public void Cancel()
    {
        State = ActionState.Cancelled;
        OnCancel?.Invoke();
    }

    public void Finish()
    {
        State = ActionState.Finished;
    }

    public virtual void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }
}
