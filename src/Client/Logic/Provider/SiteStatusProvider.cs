/*
 * Derives one SiteConfig from the token provider's entitlement and authentication data and the
 * certificate provider's VPN certificate and CA. It raises OnSiteConfigUpdated only when a rebuild
 * serializes differently. Separately it keeps a copied status snapshot and a queue of disconnected
 * gateways.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Utility.Json;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Builds the session's SiteConfig from its entitlement tokens (one site per token), VPN certificate, CA and DNS
/// settings, rebuilding it whenever one of them changes, and keeps the site statuses the driver reports.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider
{
    /// <summary>
    /// The single packet authorization goes ahead of the gateway's TCP (TLS) connection.
    /// </summary>
    private const string SpaMode = "TCP";

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Serializes rebuilds so the compare and set of SiteConfig happen together; the
    /// disconnected-gateway list is guarded by locking the list itself.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    private Sites _sites = new();

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        // Claims token changes matter because DNS servers and search domains come from
        // AuthenticationData.
        _tokenProvider.OnClaimsTokenUpdated += _ => UpdateSiteConfig();
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
        // Builds once at construction; until every prerequisite is there, SiteConfig stays null
        // and no event fires, since null serializes the same as null.
        UpdateSiteConfig();
    }

    public event Action<SiteConfig> OnSiteConfigUpdated;

    /// <summary>
    /// Set by the session while it is suspended (no deployment then).
    /// </summary>
    public bool Suspended { get; set; }

    public SiteConfig SiteConfig { get; private set; }

    public Sites Sites
    {
        get => _sites;
        // The driver keeps changing the object it reports, so a copy is kept.
        set
        {
            // Statuses are copied one by one, so later changes the driver makes to its own objects
            // do not reach the kept snapshot; null Statuses give an empty dictionary.
            lock (value)
            {
                _sites = new Sites(value.Statuses?.ToDictionary(status => status.Key, status => Copy(status.Value))
                                   ?? new Dictionary<string, SiteStatus>());
            }
        }
    }

    public bool ArePrerequisitesFulfilled()
    {
        return !Suspended && SiteConfig != null;
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_disconnectedGateways)
        {
            var gateways = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return gateways;
        }
    }

    public void AddDisconnectedGateway(DisconnectedGateway disconnectedGateway)
    {
        lock (_disconnectedGateways)
        {
            _disconnectedGateways.Add(disconnectedGateway);
        }
    }

    public void SetAllSitesDisconnected()
    {
        // Keeps every site key but resets each status to a new default SiteStatus.
        _sites = new Sites(_sites.Statuses.ToDictionary(status => status.Key, status => new SiteStatus()));
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        // Rebuilds synchronously and returns a completed task to fit the async event signature.
        UpdateSiteConfig();
        return Task.CompletedTask;
    }

    private void UpdateSiteConfig()
    {
        SiteConfig siteConfig;
        lock (_lock)
        {
            // An identical rebuild returns early without an event. A change from a config to null
            // still stores null and raises the event with null.
            siteConfig = CreateSiteConfig();
            // Drivers redeploy on a new object, so an unchanged config keeps the old one.
            if (Serializer.ToJson(siteConfig) == Serializer.ToJson(SiteConfig))
            {
                return;
            }

            SiteConfig = siteConfig;
        }

        Log.Info(siteConfig == null ? "Site config cleared." : $"Site config updated: {siteConfig}.");
        OnSiteConfigUpdated?.Invoke(siteConfig);
    }

    private SiteConfig CreateSiteConfig()
    {
        var authorizationData = _tokenProvider.AuthorizationData;
        var p12 = _certificateProvider.VpnCertificate;
        var ca = _certificateProvider.CaCertificate;
        // No or empty entitlement tokens, no VPN certificate, or no CA yields null, which clears
        // the config.
        if (authorizationData?.Tokens is not { Count: > 0 } tokens || string.IsNullOrEmpty(p12) || string.IsNullOrEmpty(ca))
        {
            return null;
        }

        // One site per entitlement token, in token order, each with its own SPA settings.
        var sites = tokens.Select(token => SiteParser.CreateSite(token, CreateSpaConfigWithMode(token))).ToList();
        var authenticationData = _tokenProvider.AuthenticationData;
        // Missing authentication data still gives a config, with empty DNS lists; proxy settings
        // come from the authorization data.
        return new SiteConfig(sites,
                              p12,
                              ca,
                              authenticationData?.DnsServers ?? new List<string>(),
                              authenticationData?.DnsSearchDomains ?? new List<string>(),
                              authorizationData.ProxyAutoConfigUrl,
                              authorizationData.ProxyAutoConfigPersist);
    }

    /// <summary>
    /// Null for a site without a SPA key.
    /// </summary>
    private SpaConfigWithMode CreateSpaConfigWithMode(EntitlementToken token)
    {
        var spa = _certificateProvider.GetSpa(token);
        // A null key means the site gets no SPA config; otherwise the name and key are paired with
        // the fixed TCP mode.
        return spa.Key == null ? null : new SpaConfigWithMode { Mode = SpaMode, Name = spa.Name, Key = spa.Key };
    }

    private static SiteStatus Copy(SiteStatus status)
    {
        return new SiteStatus
        {
            Status = status.Status,
            GatewayId = status.GatewayId,
            Host = status.Host,
            Ip = status.Ip,
            VpnErrorCode = status.VpnErrorCode
        };
    }
}
