using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// What a user is entitled to on one site, as the authorization response lists it.
/// </summary>
public class SiteEntitlement
{
    [JsonPropertyName("siteId")]
    public string SiteId { get; init; }

    [JsonPropertyName("siteName")]
    public string SiteName { get; init; }

    [JsonPropertyName("entitlements")]
    public List<Entitlement> Entitlements { get; init; } = new();

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}' entitlements: [{string.Join(", ", Entitlements.Select(e => e.ToString()))}]";
}
