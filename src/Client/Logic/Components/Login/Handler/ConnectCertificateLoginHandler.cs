/*
 * Drives the certificate sign-in action through repeated input rounds. Each HandleInputAsync call
 * acts on a flag the UI set (refresh, cancel PIN, clear PIN or a typed PIN) and then either asks
 * for new input or tries the sign-in. A chosen certificate that needs a PIN and has none shows the
 * PIN prompt first. On success the certificate stays on the CertificateProvider, keeps its PIN
 * only with PIN caching on, and the handler finishes in LoggingIn. A rejected sign-in clears any
 * PIN and asks again.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Sign-in with a user certificate chosen from the PKCS#12 files of the certificates directory; a file with a
    /// password asks for it as the PIN.
    /// </summary>
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly string _certificatesDirectory;
        private readonly CertificateProvider _certificateProvider;

        public ConnectCertificateLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings, string certificatesDirectory)
            : base(actionCenter, controllerLoginApi, loginData, appSettings)
        {
            _certificatesDirectory = certificatesDirectory;
            // This cast is unchecked: login data without a CertificateProvider makes construction
            // throw InvalidCastException.
            _certificateProvider = (CertificateProvider)loginData.IdentityProvider;
        }

        protected override AuthenticationDisplayMessages AuthenticationMessages =>
            new(DisplayMessages.CertificateFailed);

        /// <summary>
        /// Only a certificate already chosen in this session that needs no PIN (or has it cached) signs in alone.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && !_certificateProvider.RequireUiAction;
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            LoadCertificates(action);
            action.UsePinCaching = AppSettings.PinCaching;
            action.Pin = null;
            action.ShowPinUi = false;
            action.CancelPinUi = false;
            action.CleanPin = false;
            action.Refresh = false;
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
            // Only the base error is shown for this action.
        }

        protected override async Task HandleInputAsync(CertificateLoginAction action)
        {
            if (FinishIfCancelled(action))
            {
                return;
            }

            // Refresh, cancel-PIN and a missing selection each end the round with RequestNewInput
            // before any sign-in. Each clears its own flag first so the next round does not repeat
            // it.
            if (action.Refresh)
            {
                action.Refresh = false;
                LoadCertificates(action);
                RequestNewInput(action);
                return;
            }

            if (action.CancelPinUi)
            {
                action.CancelPinUi = false;
                action.ShowPinUi = false;
                action.Pin = null;
                RequestNewInput(action);
                return;
            }

            var certificate = action.SelectedCertificate;
            if (certificate == null)
            {
                action.ErrorMessage = new ErrorMessage("Select a certificate to sign in with.");
                RequestNewInput(action);
                return;
            }

            // The stored PIN is cleared before a new one is taken, so a user can drop a cached PIN
            // and type another in the same round.
            if (action.CleanPin)
            {
                certificate.RemoveCertificatePin();
                action.CleanPin = false;
            }

            // A PIN typed this round wins over a cached one. action.Pin is cleared at once so the
            // PIN is not left on the action.
            if (action.Pin != null)
            {
                certificate.Pin = action.Pin;
                action.Pin = null;
            }
            else if (certificate.Pin == null && CertificateProvider.NeedsPin(certificate))
            {
                // Only a certificate with no PIN that NeedsPin reports as needing one stops here
                // for the prompt. A certificate without that need goes straight on to sign-in.
                action.ShowPinUi = true;
                RequestNewInput(action);
                return;
            }

            action.ShowPinUi = false;
            // LoginAsync takes no argument, so the provider carries the chosen certificate into
            // it. It stays set even if sign-in fails, so a later LoadCertificates keeps it
            // selected.
            _certificateProvider.SecureCertificate = certificate;
            try
            {
                await LoginAsync();
            }
            catch (OnBoardingOtpException e)
            {
                // An on-boarding OTP request is not treated as a failure: the OTP flow takes over
                // and the PIN is left as it is.
                StartOnBoardingOtp(action, e);
                return;
            }
            catch (ErrorMessageException e)
            {
                Log.Info($"Sign-in with certificate '{certificate}' failed: {e.Message}");
                // A certificate that had no PIN is offered again without the prompt; only one that
                // had a PIN gets the prompt back.
                action.ErrorMessage = e.ErrorMessage;
                if (certificate.Pin != null)
                {
                    // A wrong PIN is asked for again.
                    certificate.RemoveCertificatePin();
                    action.ShowPinUi = true;
                }
                RequestNewInput(action);
                return;
            }

            // This is checked again after the await, since the user may have cancelled while
            // sign-in ran. A cancel then skips the PIN clean-up and Finish below.
            if (FinishIfCancelled(action))
            {
                return;
            }

            // Without PIN caching, the PIN lasts for this one sign-in only.
            if (!action.UsePinCaching)
            {
                certificate.RemoveCertificatePin();
            }

            Finish(LoginState.LoggingIn);
        }

        /// <summary>
        /// Reloads the list; the certificate in use (with its cached PIN) stays selected, else the only one.
        /// </summary>
        private void LoadCertificates(CertificateLoginAction action)
        {
            // The ids are taken before reloading, because the reloaded list holds new objects. The
            // action's selection is preferred over the provider's.
            var selectedId = action.SelectedCertificate?.Id ?? _certificateProvider.SecureCertificate?.Id;
            List<SecureCertificate> certificates = CertificateProvider.LoadCertificates(_certificatesDirectory);
            var inUse = _certificateProvider.SecureCertificate;
            if (inUse != null)
            {
                var index = certificates.FindIndex(c => c.Id == inUse.Id);
                if (index >= 0)
                {
                    // The reloaded entry is swapped for the in-use object so its PIN survives the
                    // reload. A certificate no longer in the directory simply drops out.
                    certificates[index] = inUse;
                }
            }

            action.Certificates = certificates;
            // For example, if the remembered certificate is gone and two files remain, nothing is
            // selected. If exactly one remains, that one is selected.
            action.SelectedCertificate = certificates.Find(c => c.Id == selectedId) ??
                                         (certificates.Count == 1 ? certificates[0] : null);
        }
    }
}
