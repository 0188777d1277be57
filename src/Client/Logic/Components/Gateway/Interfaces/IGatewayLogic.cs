/*
 * One gateway's control channel: state queries, a forced reconnect, site reachability updates, and
 * a Process step driven by the caller's clock.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// Keeps the control channel to one gateway.
    /// </summary>
    public interface IGatewayLogic : IDisposable
    {
        bool IsConnected { get; }
        bool NeedsUpdate { get; }
        string GatewayName { get; }

        void ForceReconnect();
        void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
        void Process(Time currentTime);
    }
}
