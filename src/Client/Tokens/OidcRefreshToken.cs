using System;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// An OIDC refresh token kept in secure storage as JSON with the user it belongs to.
/// </summary>
public class OidcRefreshToken
{
    [JsonConstructor]
    public OidcRefreshToken(string username, string refreshToken)
    {
        Username = username;
        RefreshToken = refreshToken;
    }

    [JsonPropertyName("username")]
    public string Username { get; }

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; }

    /// <summary>
    /// Null for a null or empty text; FormatException when the text is not such JSON.
    /// </summary>
    public static OidcRefreshToken CreateFromJson(string json)
    {
        return Serializer.ToObject<OidcRefreshToken>(json);
    }
}
