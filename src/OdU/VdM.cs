using System.Text.Json;

namespace OdU
{
    public static class VdM
    {
        /// <summary>
        /// JSON names must be camelCase, because matching is case-sensitive by default. Null json
        /// throws.
        /// </summary>
        public static T rdL<T>(this string json)
        {
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }

        public static string zdH(this object value)
        {
            return JsonSerializer.Serialize(value, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }
    }
}
