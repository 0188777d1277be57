/*
 * Creates gateway logic for a site and gateway named in the current authorization tokens.
 * CreateGatewayLogic looks up the site's entitlement token and returns null unless the named
 * gateway is listed there. It then builds a control channel factory from the site's API version
 * and the dependencies passed to the constructor. It also creates two retry timers and hands
 * everything to a new GatewayLogic. GetNumberOfGateways uses the same site lookup to count
 * gateways.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private ITextMessageCommunicationFactory textMessageCommunicationFactory;
        private ITokenProvider tokenProvider;
        private IDeviceClaimsTokenConsumer deviceTokenConsumer;
        private ISiteStatusProvider siteStatusProvider;
        private IRemedyConsumer remedyConsumer;
        private LogPackageHandler _logPackageHandler;

        public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer,
            ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer,
            LogPackageHandler logPackageHandler)
        {
            this.textMessageCommunicationFactory = vpnCommunicationFactory;
            this.tokenProvider = tokenProvider;
            this.deviceTokenConsumer = deviceTokenConsumer;
            this.siteStatusProvider = siteStatusProvider;
            this.remedyConsumer = remedyConsumer;
            _logPackageHandler = logPackageHandler;
        }

        public IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName,
            ClientApps.ClientAppSource clientAppSource)
        {
            // Find returns the first token whose site name equals siteId; the result is null when
            // there is no authorization data or no such token.
            EntitlementToken? siteEntitlementToken = this.tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);

            // Null also covers a site token whose gateway list has no entry with this name, so the
            // caller gets null in all three cases.
            if (siteEntitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName) is null)
            {
                return null;
            }

            // Each call builds a new control channel factory tied to this site, gateway and the
            // site's API version.
            ControlChannelFactory controlChannelFactory = new ControlChannelFactory(siteEntitlementToken.SiteInfo.ApiVersion, siteId, gatewayName, debugName, textMessageCommunicationFactory, remedyConsumer, siteStatusProvider, tokenProvider, clientAppSource, _logPackageHandler);

            // Both timers start inactive. Reconnect and unreachable sites get separate increasing
            // ranges: 1 to 30 and 3 to 10.
            var retryTimerReconnect = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
            var retryTimerUnreachableSites = new RetryTimerIncreasing(3, 10, RetryTimer.Behavior.Inactive);

            Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

            return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, tokenProvider, deviceTokenConsumer, retryTimerReconnect, retryTimerUnreachableSites);
        }

        public int GetNumberOfGateways(string siteId)
        {
            // Returns 0 when there is no authorization data or no token for the site; otherwise
            // returns the number of gateways listed for that site.
            return this.tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways.Count ?? 0;
        }
    }
}
