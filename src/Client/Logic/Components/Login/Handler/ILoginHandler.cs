/*
 * The session drives one provider kind's sign-in: AutoLoginAsync tries without the user,
 * StartAsync shows the login action with optional errors, and ProcessAsync handles the user's
 * answer.
 */
using System;
using System.Threading.Tasks;
using Types = Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// The sign-in state machine of one provider kind (LoginHandler&lt;T&gt;).
    /// </summary>
    public interface ILoginHandler : IDisposable
    {
        Task<(bool autoLoginCompleted, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin);
        Task<LoginHandlerResult> StartAsync();
        Task<LoginHandlerResult> StartAsync(Types.ErrorMessage errorMessage, Types.ErrorMessage logoutErrorMessage = null);
        Task<LoginHandlerResult> ProcessAsync();
    }
}
