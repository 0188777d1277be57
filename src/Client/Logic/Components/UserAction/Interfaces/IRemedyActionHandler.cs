/*
 * Controller calls that UserActionLifeCycleLogic makes with the user's answers to gateway
 * remedies. They set up and check OTPs (reasons also go through ValidateOtpAsync), check password
 * answers and upload logs.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller calls that answer gateway remedies (implemented by ControllerApi).
/// </summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);
    /// <summary>
    /// On false, errorMessage is shown on the action, which then waits again.
    /// </summary>
    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
    void UploadLogs(string id, string hostname, string zipPath);
}
