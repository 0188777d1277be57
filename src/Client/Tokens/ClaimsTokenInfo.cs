using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims token payload fields the client uses (read without verifying the signature).
/// </summary>
public class ClaimsTokenInfo
{
    [JsonPropertyName("jti")]
    public string TokenId { get; init; }

    [JsonPropertyName("username")]
    public string Username { get; init; }

    [JsonPropertyName("distinguishedName")]
    public string DistinguishedName { get; init; }

    [JsonPropertyName("exp")]
    public long Expiration { get; init; }

    /// <summary>
    /// Local time; DateTime.MaxValue when the token carries no expiry.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpirationTime => TokenParser.ToLocalTime(Expiration);

    public override string ToString() =>
        $"Id: {TokenId}, Username: {Username}, DN: {DistinguishedName}, Expires: {ExpirationTime:yyyy-MM-dd HH:mm:ss}";
}
