/*
 * Builds the control channel to one gateway of one site and serves the requests that come back on
 * it. CreateControlChannelClient checks the site status and disposes any earlier stream under
 * _lock. It then wraps the site's text channel as a stream and starts a JsonRpc whose target is
 * built on this object. The Handle methods forward to the remedy consumer or the app source,
 * except the config relay, which is only logged. CleanUp closes the stream and reports the gateway
 * as disconnected.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Makes the control channels to one gateway: newline-delimited JSON-RPC over the driver's text channel to
    /// the gateway's site. It is also the receiver of the gateway's requests, which it hands to the session.
    /// </summary>
    public class ControlChannelFactory : IControlChannelFactory, IControlChannelRemedyEvents
    {
        /// <summary>
        /// Handed to every ControlChannelClient this factory builds.
        /// </summary>
        private readonly int _apiVersion;
        /// <summary>
        /// Keys the site status lookup and names the text channel that is opened.
        /// </summary>
        private readonly string _siteId;
        /// <summary>
        /// Must equal the status's GatewayId, when one is set, for a channel to open. It is also
        /// passed along with app updates.
        /// </summary>
        private readonly string _gatewayName;
        /// <summary>
        /// Prefixes log lines and names the stream made by AsStream.
        /// </summary>
        private readonly string _debugName;
        private readonly ITextMessageCommunicationFactory _textMessageCommunicationFactory;
        /// <summary>
        /// Receives every forwarded gateway request except config relays and app updates, plus the
        /// log uploads.
        /// </summary>
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ClientAppSource _clientAppSource;
        private readonly LogPackageHandler _logPackageHandler;
        /// <summary>
        /// Serializes access to _stream between CreateControlChannelClient and CleanUp.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Transport of the latest channel; null before the first channel and after CleanUp.
        /// </summary>
        private Stream _stream;

        /// <summary>
        /// Only stores its arguments; no channel opens until CreateControlChannelClient.
        /// </summary>
        public ControlChannelFactory(int apiVersion,
                                     string siteId,
                                     string gatewayName,
                                     string debugName,
                                     ITextMessageCommunicationFactory textMessageCommunicationFactory,
                                     IRemedyConsumer remedyConsumer,
                                     ISiteStatusProvider siteStatusProvider,
                                     ITokenProvider tokenProvider,
                                     ClientAppSource clientAppSource,
                                     LogPackageHandler logPackageHandler)
        {
            _apiVersion = apiVersion;
            _siteId = siteId;
            _gatewayName = gatewayName;
            _debugName = debugName;
            _textMessageCommunicationFactory = textMessageCommunicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _clientAppSource = clientAppSource;
            _logPackageHandler = logPackageHandler;
        }

        /// <summary>
        /// Only while the driver reports the site's tunnel open through this gateway; IOException otherwise.
        /// </summary>
        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            // The null-conditional lookups make a missing site list, a missing status map or an
            // unknown site all yield null.
            var status = _siteStatusProvider.Sites?.Statuses?.GetValueOrDefault(_siteId);
            // A status without GatewayId accepts any gateway; one naming another gateway blocks
            // this one. For example, GatewayId "gw2" with _gatewayName "gw1" throws.
            if (status == null || status.SiteState == SiteState.Disconnected ||
                (status.GatewayId != null && status.GatewayId != _gatewayName))
            {
                // IOException is the signal that the channel cannot be opened now.
                throw new IOException($"No tunnel to site '{_siteId}' through gateway '{_gatewayName}' yet");
            }

            lock (_lock)
            {
                // Disposes the previous stream first, which ends the JsonRpc reading it, so at
                // most one channel per factory stays live.
                CloseStream();
                // Opens a fresh text channel to the site and exposes it as a Stream.
                _stream = _textMessageCommunicationFactory.Create(_siteId).AsStream(_debugName);
                // One stream serves for reading and writing; messages are newline-delimited JSON
                // through System.Text.Json, and the RPC target is a service built on this factory.
                var rpc = new JsonRpc(new NewLineDelimitedMessageHandlerWrapper(_stream, _stream, new SystemTextJsonFormatter()),
                                      new ControlChannelClientRpcService(this));
                // Must run before the client is handed out, or incoming messages are never read.
                rpc.StartListening();
                Log.Info(_debugName.CreateCallerLog($"Control channel to '{_gatewayName}' of site '{_siteId}' opened."));
                // The client holds the rpc while the factory keeps only the stream, so CleanUp can
                // cut the link under it.
                return new ControlChannelClient(rpc, _apiVersion, _debugName);
            }
        }

        /// <summary>
        /// Closes the channel's transport and queues the gateway as disconnected for the driver.
        /// </summary>
        public void CleanUp()
        {
            lock (_lock)
            {
                // With no stream there is nothing open, or CleanUp already ran; returning skips
                // the disconnect report, so repeated calls report only once.
                if (_stream == null)
                {
                    return;
                }

                CloseStream();
            }

            // Reported outside the lock, after the stream is gone.
            _siteStatusProvider.AddDisconnectedGateway(new DisconnectedGateway(_siteId, _gatewayName));
        }

        /// <summary>
        /// Only logs the relayed list; no state changes.
        /// </summary>
        public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
        {
            Log.Info(_debugName.CreateCallerLog(
                $"Gateway '{_gatewayName}' relayed the gateways: {string.Join("; ", gatewayConfigRelay.Gateways.Select(gateway => gateway.ToString()))}"));
        }

        /// <summary>
        /// Returns the consumer's task unchanged, so the caller can await the handling.
        /// </summary>
        public Task HandleDisplayMessageAsync(RemedyDisplayMessage message)
        {
            return _remedyConsumer.HandleDisplayMessageAsync(message);
        }

        public Task HandleOtpAsync(RemedyOtp otp)
        {
            return _remedyConsumer.HandleOtpAsync(otp);
        }

        public Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
        {
            return _remedyConsumer.HandleEnterPasswordAsync(enterPassword);
        }

        public Task HandleReasonAsync(RemedyReason reason)
        {
            return _remedyConsumer.HandleReasonAsync(reason);
        }

        public void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            _remedyConsumer.HandleTokenRenewal(tokenRenewal);
        }

        public void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            _remedyConsumer.HandleTokenRevocation(tokenRevocation);
        }

        public void HandleSessionRemoved(SessionRemoved sessionRemoved)
        {
            _remedyConsumer.HandleSessionRemoved(sessionRemoved);
        }

        public void HandleAppUpdate(AppsContract apps)
        {
            // Tagged with this gateway's name on its way to the app source.
            _clientAppSource.UpdateApps(_gatewayName, apps);
        }

        public void HandleSendLogs(string id, string hostname)
        {
            // Saves the logs first, then uploads from the returned path; both steps run on the
            // calling thread.
            var zipPath = _logPackageHandler.SaveLogs();
            _remedyConsumer.UploadLogs(id, hostname, zipPath);
        }

        /// <summary>
        /// Disposing the stream disposes the driver's channel, which ends the JsonRpc reading it.
        /// </summary>
        private void CloseStream()
        {
            // The null check lets this run with no stream open; clearing the field marks the
            // factory as having no channel.
            _stream?.Dispose();
            _stream = null;
        }
    }
}
