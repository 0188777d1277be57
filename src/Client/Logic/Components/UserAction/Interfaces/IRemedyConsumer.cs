/*
 * Entry points for gateway requests to the user. The remedy handlers show an action, renewal,
 * revocation and session-removed calls post notices, and UploadLogs is passed straight on.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Receives the gateways' requests for the user (implemented by UserActionLifeCycleLogic).
/// </summary>
public interface IRemedyConsumer
{
    Task HandleDisplayMessageAsync(RemedyDisplayMessage message);
    Task HandleOtpAsync(RemedyOtp otp);
    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);
    Task HandleReasonAsync(RemedyReason reason);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleSessionRemoved(SessionRemoved sessionRemoved);
    void UploadLogs(string id, string hostname, string zipPath);
}
