using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The token fields of an entitlement token payload.
/// </summary>
public readonly struct EntitlementTokenInfo
{
    [JsonPropertyName("jti")]
    public string TokenId { get; init; }

    [JsonPropertyName("exp")]
    public long Expiration { get; init; }

    [JsonPropertyName("allocatedIpv4")]
    public string AllocatedIpv4 { get; init; }

    [JsonPropertyName("allocatedIpv6")]
    public string AllocatedIpv6 { get; init; }

    /// <summary>
    /// Local time; DateTime.MaxValue when the token carries no expiry.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpirationTime => TokenParser.ToLocalTime(Expiration);
}
