/*
 * Extension forms of Serializer's two calls, so every use shares its options, blank-text default
 * and FormatException.
 */
namespace Shared.Utility.Json
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value)
        {
            return Serializer.ToJson(value);
        }

        public static T ToObject<T>(this string json)
        {
            return Serializer.ToObject<T>(json);
        }
    }
}
