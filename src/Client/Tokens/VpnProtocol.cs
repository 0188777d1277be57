using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The tunnel protocol of a gateway; written in lower case where the client passes it on.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VpnProtocol>))]
public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic
}
