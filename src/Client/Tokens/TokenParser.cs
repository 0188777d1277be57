/*
 * Turns the controller's compact JWTs, three dot-separated base64url parts, into typed objects.
 * Split checks the shape, ReadPayload decodes the middle part, and Serializer reads that part as
 * JSON. ParseAuthorizationData builds AuthorizationData from a controller response. ParseJwt
 * checks the algorithm and verifies the signature before it reads the payload.
 * CreateDeviceClaimsToken goes the other way and writes an unsigned token. The class keeps no
 * state.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the controller's JWTs. Claims and entitlement tokens are read without verifying their
/// signature (the controller and the gateways check them); ParseJwt verifies RS256 against a given
/// key. Malformed tokens give FormatException.
/// </summary>
public static class TokenParser
{
    public static ClaimsToken ParseClaimsToken(string token)
    {
        return new ClaimsToken(token, ReadPayload<ClaimsTokenInfo>(token));
    }

    public static EntitlementToken ParseEntitlementToken(string token)
    {
        // The payload is decoded twice: once as the token info, and once through EntitlementSite
        // to reach the nested "site" object, which must be present.
        var tokenInfo = ReadPayload<EntitlementTokenInfo>(token);
        var site = ReadPayload<EntitlementSite>(token).Site
                   ?? throw new FormatException("Entitlement token has no site.");
        return new EntitlementToken(token, tokenInfo, site);
    }

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
    {
        // Null lists in the response become empty lists, so callers can enumerate them. An absent
        // or empty claims token gives a null ClaimsToken rather than a FormatException.
        return new AuthorizationData
        {
            Tokens = (response.EntitlementTokens ?? new List<string>()).Select(ParseEntitlementToken).ToList(),
            SiteEntitlements = response.SiteEntitlements ?? new List<SiteEntitlement>(),
            RingfenceRules = response.RingfenceRules ?? new List<object>(),
            ProxyAutoConfigUrl = response.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = response.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix,
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            HelpUrl = response.HelpUrl,
            MessageOfTheDay = response.MessageOfTheDay,
            ClaimsToken = string.IsNullOrEmpty(response.ClaimsToken) ? null : ParseClaimsToken(response.ClaimsToken)
        };
    }

    /// <summary>
    /// Verifies the RS256 signature of the JWT with the PEM public key (CryptographicException when
    /// it does not verify) and reads its payload as T (FormatException when malformed).
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKey)
    {
        var parts = Split(jwt);
        var header = Deserialize<JwtHeader>(Base64Url.DecodeFromChars(parts[0]));
        // The header is checked before any key work. Only "RS256" goes on, so a token whose alg is
        // "none" or any other algorithm is refused instead of being verified.
        if (header?.Algorithm != "RS256")
        {
            throw new CryptographicException($"Unsupported JWT algorithm '{header?.Algorithm}'.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        // The signature covers the header and payload exactly as they appear in the token text.
        // That is why the two base64url parts are joined again rather than re-encoded from the
        // decoded JSON.
        var signedPart = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!rsa.VerifyData(signedPart, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("JWT signature verification failed.");
        }

        return Deserialize<T>(Base64Url.DecodeFromChars(parts[1]));
    }

    /// <summary>
    /// The untrusted (unsigned) token that carries the device claims:
    /// base64url(header).base64url(claims + iat). with an empty signature.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        // Copies the caller's claims so that adding "iat" (the current Unix seconds) leaves the
        // DeviceClaimsToken unchanged. An "iat" already among the claims is overwritten in the
        // copy.
        var claims = new Dictionary<string, object>(deviceClaimsToken.Claims)
        {
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        var header = JsonSerializer.SerializeToUtf8Bytes(new JwtHeader { Algorithm = "none", Type = "JWT" });
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        // The trailing dot leaves an empty third part, so Split still finds three parts when such
        // a token is read back.
        return Base64Url.EncodeToString(header) + "." + Base64Url.EncodeToString(payload) + ".";
    }

    /// <summary>
    /// Zero or negative seconds map to DateTime.MaxValue. Any other value, for example 1700000000,
    /// becomes that instant in the machine's local time zone.
    /// </summary>
    internal static DateTime ToLocalTime(long unixSeconds) =>
        unixSeconds <= 0 ? DateTime.MaxValue : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;

    private static T ReadPayload<T>(string jwt) => Deserialize<T>(Base64Url.DecodeFromChars(Split(jwt)[1]));

    private static string[] Split(string jwt)
    {
        var parts = jwt?.Split('.');
        // A null token, or any count of parts other than three (for example a two-part "a.b"),
        // gives FormatException.
        if (parts is not { Length: 3 })
        {
            throw new FormatException("Not a JWT.");
        }

        return parts;
    }

    private static T Deserialize<T>(byte[] json) => Serializer.ToObject<T>(Encoding.UTF8.GetString(json));

    private class JwtHeader
    {
        [JsonPropertyName("alg")]
        public string Algorithm { get; set; }

        [JsonPropertyName("typ")]
        public string Type { get; set; }
    }

    private class EntitlementSite
    {
        [JsonPropertyName("site")]
        public SiteInfo Site { get; set; }
    }
}
