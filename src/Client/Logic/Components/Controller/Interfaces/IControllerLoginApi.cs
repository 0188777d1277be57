/*
 * The sign-in layer above the controller API: InitializeController connects and yields the
 * identity provider, the login calls run the authentication, and CleanUp ends the connection.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    public interface IControllerLoginApi
    {
        /// <summary>
        /// A parameterless event, so subscribers learn only that a collective failover was
        /// triggered.
        /// </summary>
        event Action OnCollectiveFailoverTriggered;

        bool IsControllerInitialized();

        /// <summary>
        /// Three results come back as out parameters: the identity provider, and a certificate with
        /// its fingerprint. They sit alongside the two fingerprints passed in.
        /// </summary>
        void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
            string nextCaFingerprint, out IdentityProvider identityProvider, out string newCertificate,
            out string newCertificateFingerprint);

        Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

        ProviderNameObject GetProviderDetails(string providerName);

        IOtpSeed InitializeOnBoardingOtpSeed();

        Task<bool> IsDnsResponsive();

        void CleanUp();
    }
}
