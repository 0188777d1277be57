/*
 * Lists the calls a gateway can make into the client over its control channel. Task-returning
 * handlers let the caller await the handling, while the void ones finish before returning.
 * ControlChannelFactory implements it and forwards most calls to a remedy consumer, logging config
 * relays and passing app updates to the app source.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Receives the requests a gateway sends over its control channel.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);
        Task HandleDisplayMessageAsync(RemedyDisplayMessage message);
        Task HandleOtpAsync(RemedyOtp otp);
        Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);
        Task HandleReasonAsync(RemedyReason reason);
        void HandleTokenRenewal(TokenRenewal tokenRenewal);
        void HandleTokenRevocation(TokenRevocation tokenRevocation);
        void HandleSessionRemoved(SessionRemoved sessionRemoved);
        void HandleAppUpdate(AppsContract apps);
        void HandleSendLogs(string id, string hostname);
    }
}
