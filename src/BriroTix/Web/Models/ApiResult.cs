using System.Text.Json;

namespace BriroTix.Web.Models {
    public class ApiResult<T> {
        private bool _success;
        private T _data;

        public bool Success {
            get => _success;
            set => _success = value;
        }

        public T Data {
            get => _data;
            set => _data = value;
        }


        /// <summary>
        /// With the camelCase policy and case-sensitive matching, the JSON keys must be "success"
        /// and "data". WriteIndented affects only writing.
        /// </summary>
        public static ApiResult<T> Parse(string json) {
            return JsonSerializer.Deserialize<ApiResult<T>>(json, new JsonSerializerOptions
                { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }
    }
}
