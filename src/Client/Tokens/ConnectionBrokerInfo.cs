/*
 * A connection broker's name and host, read from JSON and set only during initialization.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public class ConnectionBrokerInfo
{
    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("host")]
    public string Host { get; init; }
}
