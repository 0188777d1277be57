using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A claim the controller asks the device to evaluate: Name is the claim's key in the device
    /// claims token, Command what to evaluate (fileExists, processRunning, runScript, ...) with Args.
    /// </summary>
    public class OnDemandClaimContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("command")]
        public string Command { get; set; }

        [JsonPropertyName("args")]
        public List<string> Args { get; set; } = new();

        public override string ToString() => $"{Name}: {Command}({string.Join(", ", Args ?? new List<string>())})";
    }
}
