/*
 * Holds the "site" object of an entitlement token's payload. TokenParser reads it through its
 * private EntitlementSite wrapper and refuses a token that has none.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The "site" object of an entitlement token payload.
/// </summary>
public class SiteInfo
{
    [JsonPropertyName("id")]
    public string Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("spaKey")]
    public string SpaKey { get; init; }

    [JsonPropertyName("spaKeyName")]
    public string SpaKeyName { get; init; }

    /// <summary>
    /// Routes and ExcludedRoutes have no initializer, so a reader that leaves them unset gives
    /// null. Gateways and ConnectionBrokers start as empty lists instead.
    /// </summary>
    [JsonPropertyName("routes")]
    public List<string> Routes { get; init; }

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; init; }

    [JsonPropertyName("gateways")]
    public List<GatewayInfo> Gateways { get; init; } = new();

    [JsonPropertyName("connectionBrokers")]
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; init; } = new();

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; init; }

    [JsonPropertyName("apiVersion")]
    public int ApiVersion { get; init; }
}
