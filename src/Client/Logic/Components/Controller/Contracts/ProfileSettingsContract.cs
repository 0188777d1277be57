using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Profiles the controller's administrator configures for the client: Force applies them
    /// without asking; ControlledByAdmin marks them as the administrator's.
    /// </summary>
    public class ProfileSettingsContract
    {
        [JsonPropertyName("controlledByAdmin")]
        public bool ControlledByAdmin { get; set; }

        [JsonPropertyName("force")]
        public bool Force { get; set; }

        [JsonPropertyName("profileUrls")]
        public List<string> ProfileUrls { get; set; } = new();

        public override string ToString() =>
            $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Profiles: [{string.Join(", ", ProfileUrls ?? new List<string>())}]";
    }
}
