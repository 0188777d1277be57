using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The session's sites: the config the VPN driver deploys and the statuses it reports back.
/// </summary>
public interface ISiteStatusProvider
{
    bool Suspended { get; }

    /// <summary>
    /// Null until entitlement tokens, the VPN certificate and the CA are all there.
    /// </summary>
    SiteConfig SiteConfig { get; }

    /// <summary>
    /// The latest statuses from the driver (a snapshot; setting copies it).
    /// </summary>
    Sites Sites { get; set; }

    event Action<SiteConfig> OnSiteConfigUpdated;

    /// <summary>
    /// True when there is a site config to deploy and the session is not suspended.
    /// </summary>
    bool ArePrerequisitesFulfilled();

    /// <summary>
    /// Returns and forgets the gateways reported disconnected since the last call.
    /// </summary>
    List<DisconnectedGateway> PopDisconnectedSites();

    /// <summary>
    /// Queues a gateway whose control channel was lost, for the driver.
    /// </summary>
    void AddDisconnectedGateway(DisconnectedGateway disconnectedGateway);

    void SetAllSitesDisconnected();
}
