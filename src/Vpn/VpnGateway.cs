using System;
using System.Text.Json.Serialization;

namespace Shared.Vpn
{
    /// <summary>
    /// A gateway of a deployed site. The health fields are runtime state of the proxy site and are not part of the
    /// deployment JSON.
    /// </summary>
    public class VpnGateway
    {
        [JsonPropertyName("Id")]
        public string Id { get; set; }

        [JsonPropertyName("Hostname")]
        public string Hostname { get; set; }

        [JsonPropertyName("Port")]
        public int Port { get; set; }

        [JsonPropertyName("Protocol")]
        public string Protocol { get; set; }

        [JsonPropertyName("Weight")]
        public int Weight { get; set; }

        [JsonIgnore]
        public DateTime DeadAt { get; set; } = DateTime.MinValue;

        [JsonIgnore]
        public uint AppsTotal { get; set; }

        [JsonIgnore]
        public uint AppsUnhealthy { get; set; }

        [JsonIgnore]
        public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;
    }
}
