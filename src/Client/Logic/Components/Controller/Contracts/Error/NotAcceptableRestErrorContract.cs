using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// A 406 body: the controller does not serve the API version the client asked for.
    /// </summary>
    public class NotAcceptableRestErrorContract : RestErrorContract
    {
        [JsonPropertyName("supportedVersions")]
        public List<int> SupportedVersions { get; set; } = new();

        /// <summary>
        /// An empty or non-JSON body gives a contract with only the body as message.
        /// </summary>
        public static NotAcceptableRestErrorContract FromBody(string body)
        {
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    var contract = Serializer.ToObject<NotAcceptableRestErrorContract>(body);
                    if (contract != null)
                    {
                        return contract;
                    }
                }
                catch (JsonException)
                {
                }
            }

            return new NotAcceptableRestErrorContract { Message = body };
        }
    }
}
