/*
 * An entitlement read from JSON: a name, a host and policy names, which stay an empty list when
 * the JSON omits them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public class Entitlement
{
    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("host")]
    public string Host { get; init; }

    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; init; } = new();

    public override string ToString() => $"{Name} ({Host})";
}
