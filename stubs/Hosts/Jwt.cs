// Stand-in helper for the signed tokens the controller and the identity providers hand out:
// compact JWTs (RS256) signed with the issuing stand-in's own key, and JSON look-ups that accept
// the usual spellings of a property name (claimsToken, claims-token, claims_token, ClaimsToken).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hosts;

public sealed class Jwt
{
    private readonly RSA _key = RSA.Create(2048);

    public string PublicKeyPem => _key.ExportSubjectPublicKeyInfoPem();

    public string Sign(JsonObject payload)
    {
        var header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
        var body = B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + body + "." + B64(signature);
    }

    /// <summary>The payload when the signature is this key's, else null (expiry is the caller's check).</summary>
    public JsonObject Verify(string token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
            return null;
        try
        {
            var ok = _key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromB64(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return ok ? JsonNode.Parse(FromB64(parts[1])) as JsonObject : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>The payload of any JWT, signature unchecked (e.g. the unsigned device claims token), or null.</summary>
    public static JsonNode Payload(string token)
    {
        try
        {
            return token?.Split('.') is { Length: >= 2 } parts ? JsonNode.Parse(FromB64(parts[1])) : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    public static bool Expired(JsonObject payload) =>
        payload["exp"] is JsonValue v && v.TryGetValue<long>(out var exp) && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp;

    public static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Property look-up that ignores case, '-' and '_'.</summary>
    public static JsonNode Get(JsonNode node, string name)
    {
        if (node is not JsonObject obj)
            return null;
        var wanted = Norm(name);
        foreach (var (key, value) in obj)
            if (Norm(key) == wanted)
                return value;
        return null;
    }

    public static string Str(JsonNode node, string name) =>
        Get(node, name) is JsonValue v && v.TryGetValue<string>(out var s) ? s : Get(node, name)?.ToJsonString();

    private static string Norm(string s) => s.Replace("-", "").Replace("_", "").ToLowerInvariant();
}
