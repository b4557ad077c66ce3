using System.Text.Json;

namespace Helpers
{
    public static class JsonExtensions
    {
        /// <summary>
        /// JSON names must be camelCase, because matching is case-sensitive by default. Null json
        /// throws.
        /// </summary>
        public static T FromJson<T>(this string json)
        {
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }

        public static string ToJson(this object value)
        {
            return JsonSerializer.Serialize(value, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }
    }
}
