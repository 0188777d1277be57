/*
 * A gateway entry read from JSON, with its name, address, VPN protocol and weight, all set only
 * during initialization.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public class GatewayInfo
{
    [JsonPropertyName("name")]
    public string Name { get; init; }

    /// <summary>
    /// "host:port".
    /// </summary>
    [JsonPropertyName("host")]
    public string Host { get; init; }

    [JsonPropertyName("vpnProtocol")]
    public VpnProtocol VpnProtocol { get; init; }

    [JsonPropertyName("weight")]
    public int Weight { get; init; }
}
