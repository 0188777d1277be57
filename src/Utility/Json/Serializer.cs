using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json
{
    /// <summary>
    /// The project's one JSON setting: properties without a JsonPropertyName are written camelCase
    /// and read without regard to case; enums are written by name and read by name or number;
    /// dictionary keys are kept as they are.
    /// </summary>
    public static class Serializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string ToJson(object value)
        {
            return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options);
        }

        /// <summary>
        /// Null or blank text gives default (nothing stored yet); text that is not JSON of that
        /// shape throws FormatException, as the callers expect.
        /// </summary>
        public static T ToObject<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }

            try
            {
                return JsonSerializer.Deserialize<T>(json, Options);
            }
            catch (JsonException e)
            {
                throw new FormatException(e.Message, e);
            }
        }
    }
}
