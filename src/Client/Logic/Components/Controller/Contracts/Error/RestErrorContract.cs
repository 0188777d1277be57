using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// The body of a controller error answer.
    /// </summary>
    public class RestErrorContract
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
