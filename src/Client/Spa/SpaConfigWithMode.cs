using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// SPA settings with the mode the tunnel uses them in.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; }
}
