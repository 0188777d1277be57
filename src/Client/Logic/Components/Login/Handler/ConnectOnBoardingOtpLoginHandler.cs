/*
 * Runs the second sign-in step after the controller asked for an on-boarding OTP.
 * DefaultActionData turns LoginData.OnBoardingOtpSeed into the action's fields. CreateOtpAsync
 * derives the value to send from the seed kind: a typed code, the push value, or a FIDO2 answer.
 * HandleInputAsync sends that value with LoginWithOnBoardingOtpAsync and passes it a cancel check.
 * Each outcome either finishes at LoggingIn, returns to the login with a message, or requests new
 * input. A RADIUS restart fetches a new seed and refills the action.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// The second step of an on-boarding sign-in: the OTP, push or FIDO2 key the controller asked for
    /// (LoginData.OnBoardingOtpSeed). Cancel goes back to the login.
    /// </summary>
    public class ConnectOnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// This is a separate flag from the base class's private one. HandleCancel here sets only
        /// this flag, and the login call reads it through a delegate.
        /// </summary>
        private volatile bool _cancelled;

        public ConnectOnBoardingOtpLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings)
            : base(actionCenter, controllerLoginApi, loginData, appSettings)
        {
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // This step always needs the user, so it never signs in automatically.
            return false;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            // The flag is reset so that a cancel from an earlier pass does not end this one.
            _cancelled = false;
            var seed = LoginData.OnBoardingOtpSeed;
            // A RADIUS challenge's own response message takes precedence over the message the
            // controller gave with the OTP request.
            action.Message = (seed as RadiusChallenge)?.ResponseMessage ?? LoginData.OnBoardingOtpMessage;
            // For seeds that are not SecretOtp, Secret, Barcode and OtpAuthUrl stay null.
            action.Secret = (seed as SecretOtp)?.Secret;
            action.Barcode = (seed as SecretOtp)?.Barcode;
            action.OtpAuthUrl = (seed as SecretOtp)?.OtpAuthUrl;
            action.InputType = seed?.InputType;
            // With a null seed, Push and FIDO2 are false and InputType is null, which leaves the
            // typed-code path.
            action.Push = seed is PushOtp;
            action.FIDO2 = seed is FIDO2Otp;
            action.FIDO2PinRequired = false;
            action.WaitingPush = false;
            action.Otp = null;
            action.Fido2Pin = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            // Unlike the base handler, this cancels whether or not an input is under way.
            _cancelled = true;
            Finish(LoginState.Login);
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            // ExtraErrorMessage holds a failed seed re-initialization, so it is cleared before the
            // next attempt.
            action.ExtraErrorMessage = null;
        }

        protected override async Task HandleInputAsync(OnBoardingOtpAction action)
        {
            // Null means there is nothing to send yet. CreateOtpAsync has already set the action's
            // error or the FIDO2 PIN request.
            var otp = await CreateOtpAsync(action);
            if (otp == null)
            {
                RequestNewInput(action);
                return;
            }

            try
            {
                // The delegate lets the call see a cancel that arrives while it waits, for example
                // on a push.
                await ControllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, () => _cancelled);
                // A cancel that came before this pass started finished the earlier task, so this
                // pass's task is finished here too.
                Finish(_cancelled ? LoginState.Login : LoginState.LoggingIn);
            }
            catch (OnBoardingLoginException e)
            {
                // The first step expired: sign in again.
                Finish(new LoginHandlerResult(LoginState.Login, new ErrorMessage(e.Message)));
            }
            catch (NoEntitlementException)
            {
                Finish(new LoginHandlerResult(LoginState.Login, new ErrorMessage(DisplayMessages.NoEntitlementToken)));
            }
            catch (RadiusReinitializeException e)
            {
                Log.Info($"RADIUS challenge must start again: {e.Message}");
                // LoginFailed is used when the exception carries no message of its own.
                action.ErrorMessage = new ErrorMessage(e.ErrorMessage ?? DisplayMessages.LoginFailed);
                try
                {
                    // The new seed comes first because DefaultActionData reads it.
                    // DefaultActionData leaves ErrorMessage untouched, so the message set above
                    // still shows.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    DefaultActionData(action);
                }
                catch (ErrorMessageException ex)
                {
                    // This goes in the extra slot, so the RADIUS message remains visible as well.
                    action.ExtraErrorMessage = ex.ErrorMessage;
                }
                RequestNewInput(action);
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
            }
            finally
            {
                // This runs on every outcome, including uncaught exceptions, so the waiting state
                // never outlives the call.
                action.WaitingPush = false;
            }
        }

        /// <summary>
        /// The OTP to send for the seed: the typed code, "push", or the FIDO2 key's answer. Null (with the
        /// action telling why) when there is nothing to send yet.
        /// </summary>
        private async Task<string> CreateOtpAsync(OnBoardingOtpAction action)
        {
            switch (LoginData.OnBoardingOtpSeed)
            {
                case PushOtp:
                    action.WaitingPush = true;
                    // The waiting state is shown before the call that waits for the push approval.
                    RequestNewInput(action, true);
                    return PushOtp.PushOtpValue;
                case FIDO2Otp fido2Otp:
                    var pin = action.Fido2Pin;
                    // The PIN is used only once. It is cleared before the attempt, so a retry has
                    // to enter it again.
                    action.Fido2Pin = null;
                    // The FIDO2 exchange runs on a worker thread, so the handler's thread is not
                    // held while the key answers.
                    var (otp, pinRequired, error) = await Task.Run(() => fido2Otp.CreateOtp(pin));
                    action.FIDO2PinRequired = pinRequired;
                    // This is copied even when null, which clears an earlier error after a
                    // successful attempt.
                    action.ErrorMessage = error;
                    return otp;
                default:
                    if (string.IsNullOrEmpty(action.Otp))
                    {
                        action.ErrorMessage = new ErrorMessage("Enter the code.");
                        return null;
                    }

                    var code = action.Otp;
                    // The code is consumed, so a retry after rejection needs a new entry.
                    action.Otp = null;
                    return code;
            }
        }
    }
}
