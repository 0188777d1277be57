/*
 * A processing action that adds error fields, a flag for authentication in progress, and the
 * user-input and cancel events whose signatures match those Action declares.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface ILoginAction : IProcessingAction
{
    ErrorMessage ErrorMessage { get; set; }
    ErrorMessage LogoutErrorMessage { get; set; }
    bool GoToLogin { get; }
    bool Authenticating { get; set; }

    event System.Action OnUserInput;
    event System.Action OnCancel;
}
