/*
 * Base class that drives one login action through the action center. StartAsync hooks the action's
 * input and cancel events, requests input and returns a task. User input completes that task with
 * NeedsProcessing, and ProcessAsync then swaps in a fresh task source and runs the subclass's
 * HandleInputAsync pass. A pass ends the handler through Finish, or requests another round through
 * RequireProcessing; both complete the current task. AutoLoginAsync runs a single pass without
 * showing anything to the user and reports whether that pass reached a final state.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;
using Types = Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// T needs a parameterless constructor because the handler creates and owns one action instance
    /// for its whole life.
    /// </summary>
    public abstract class LoginHandler<T> : ILoginHandler, IDisposable where T : class, ILoginAction, new()
    {
        protected readonly IActionCenter ActionCenter;
        private readonly T _consumerLoginAction;
        /// <summary>
        /// Replaced on every ProcessAsync call. TrySetResult means only the first result of each
        /// pass counts.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;

        /// <summary>
        /// While true, RequestNewInput forwards only authenticating requests, so the user sees
        /// nothing unless a flow needs it.
        /// </summary>
        protected bool AutoLoginOngoing;
        // From the input taken until the pass asks for input again or finishes.
        protected volatile bool InputUnderWay;

        protected LoginHandler(IActionCenter actionCenter)
        {
            ActionCenter = actionCenter;
            _consumerLoginAction = new T();
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        protected abstract bool CanAutoLogin(bool allowAutoLogin);

        protected abstract Task HandleInputAsync(T action);
        protected abstract void HandleCancel(T action);

        protected abstract void DefaultActionData(T action);
        protected abstract void RemoveErrorMessages(T action);

        /// <summary>
        /// Returns true only when the pass completed the task with a state other than
        /// NeedsProcessing. For example, Finish(LoggingIn) yields (true, LoggingIn). An exception
        /// from the pass propagates after both auto-login flags are reset.
        /// </summary>
        public async Task<(bool autoLoginCompleted, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin)
        {
            LoginHandlerResult loginResult = null;
            if (!CanAutoLogin(allowAutoLogin))
            {
                Log.Debug("Autologin not possible");
                return (false, loginResult);
            }

            AutoLoginOngoing = true;
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
            RequestNewInput(_consumerLoginAction, true);
            try
            {
                await HandleInputAsync(_consumerLoginAction);
            }
            finally
            {
                AutoLoginOngoing = false;
                _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);
            }

            if (!_taskSource.Task.IsCompleted)
            {
                // The pass neither finished nor requested processing, so the caller gets the Login
                // state along with the action's error.
                Log.Debug("Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
                return (false, loginResult);
            }
            try
            {
                loginResult = await _taskSource.Task;
                Log.Debug($"Task completed on autologin with next state '{loginResult}'");
                return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
            }
            catch (TaskCanceledException)
            {
                // A cancelled task is reported as failed auto-login with a null result.
                return (false, loginResult);
            }
        }

        /// <summary>
        /// Returns the current task. It completes when the user submits (NeedsProcessing) or the
        /// handler is finished.
        /// </summary>
        public Task<LoginHandlerResult> StartAsync()
        {
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.OnUserInput += HandleInputLoginAction;
            _consumerLoginAction.OnCancel += HandleCancelLoginAction;
            RequestNewInput(_consumerLoginAction);

            _consumerLoginAction.LogoutErrorMessage = null; // Important to reset!

            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> StartAsync(Types.ErrorMessage errorMessage, Types.ErrorMessage logoutErrorMessage = null)
        {
            Log.Info($"User input required for '{GetType().Name}'.");
            // Important to reset the data in the action because the consumer will update the action and we don't want stuff
            // from previous login and/or data to linger when a new login is made, esp. in the OTP page.

            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;

            return StartAsync();
        }

        public async Task<LoginHandlerResult> ProcessAsync()
        {
            // Errors from the previous round are cleared before the pass so stale messages are not
            // shown.
            RemoveErrorMessagesInternal(_consumerLoginAction);
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            await HandleInputAsync(_consumerLoginAction);
            // If the pass neither finishes nor requests processing, this waits until the next user
            // input completes the task.
            return await _taskSource.Task;
        }

        private void HandleInputLoginAction()
        {
            // GoToLogin skips processing and ends the handler with the Login state.
            if (_consumerLoginAction.GoToLogin)
            {
                Finish(LoginState.Login);
                return;
            }

            Log.Debug("Process new action data");
            // Stays true through the authenticating request below, because true &= true keeps it
            // set.
            InputUnderWay = true;
            RequestNewInput(_consumerLoginAction, true);
            RequireProcessing();
        }

        protected void RequireProcessing()
        {
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleCancelLoginAction()
        {
            Log.Debug("Process cancel for action");
            RequestNewInput(_consumerLoginAction, true);
            HandleCancel(_consumerLoginAction);
        }

        /// <summary>
        /// Disposing ends the handler with the Setup state and releases its events and request.
        /// </summary>
        public virtual void Dispose()
        {
            Finish(LoginState.Setup);
        }

        protected void Finish(LoginState state)
        {
            Finish(new LoginHandlerResult(state));
        }

        /// <summary>
        /// Events are unhooked and the request removed before the task completes, so no late input
        /// reaches a finished handler.
        /// </summary>
        protected void Finish(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");
            _consumerLoginAction.OnUserInput -= HandleInputLoginAction;
            _consumerLoginAction.OnCancel -= HandleCancelLoginAction;
            CleanUp(_consumerLoginAction);
            ActionCenter.RemoveRequest(_consumerLoginAction);
            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp(T action)
        {
            // Intentionally left empty
        }

        protected void RequestNewInput(T action, bool authenticating = false)
        {
            // Any non-authenticating request clears InputUnderWay. For example, true &= false
            // gives false.
            InputUnderWay &= authenticating;
            if (AutoLoginOngoing && !authenticating)
            {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug($"Request new data for action '{action.PrintClassName()}'");
            action.Authenticating = authenticating;
            ActionCenter.RequestNewInput(action);
        }

        private void RemoveErrorMessagesInternal(T action)
        {
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }

    /// <summary>
    /// Immutable result of one pass or a finished handler: the next login state plus an optional
    /// error.
    /// </summary>
    public class LoginHandlerResult
    {
        public LoginHandlerResult(LoginState loginState, Types.ErrorMessage errorMessage = null)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }

        public LoginState LoginState { get; }
        public Types.ErrorMessage ErrorMessage { get; }
    }
}
