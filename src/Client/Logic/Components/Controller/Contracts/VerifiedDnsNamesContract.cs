using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Payload of a signed list of controller DNS names (names in clear or as SHA-256 hashes).
    /// </summary>
    public class VerifiedDnsNamesContract
    {
        [JsonPropertyName("names")]
        public List<string> Names { get; set; } = new();

        [JsonPropertyName("hashes")]
        public List<string> Hashes { get; set; } = new();

        [JsonPropertyName("expiration")]
        public DateTime Expiration { get; set; }
    }
}
