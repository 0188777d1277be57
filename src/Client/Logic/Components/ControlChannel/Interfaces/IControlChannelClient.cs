/*
 * The client side of one gateway's control channel. It exposes the connection state, login and
 * token-update requests that return a handler to poll, and an unreachable-sites report that
 * returns nothing. Disposing it ends the channel.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// The JSON-RPC control channel to one gateway.
    /// </summary>
    public interface IControlChannelClient : IDisposable
    {
        Connection Connection { get; }

        IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

        IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

        void BeginSendUnreachableSites(IEnumerable<string> siteNames);
    }
}
