using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// Single packet authorization settings of a site: the key and its name.
/// </summary>
public class SpaConfig
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; }
}
