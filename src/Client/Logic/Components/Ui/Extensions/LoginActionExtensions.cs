/*
 * Sets the auto-login flag on a login action only when that action also implements
 * IAuthenticationsAction, and otherwise does nothing.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class LoginActionExtensions
{
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is IAuthenticationsAction authenticationsAction)
        {
            authenticationsAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }
}
