using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The tokens a request carries: base64 JSON in the controller's Authorization header, and the
/// parameters of the gateway's login / update-tokens requests.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string EntitlementToken { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
