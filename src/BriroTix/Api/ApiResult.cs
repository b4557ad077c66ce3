namespace BriroTix.Api
{
    public class ApiResult<T>
    {
        private bool success;
        private T data;

        public bool Success
        {
            get { return success; }

            set { success = value; }
        }
        public T Data
        {
            get { return data; }

            set { data = value; }
        }

        /// <summary>
        /// Matching is case-sensitive under the camelCase policy, so keys must be exactly "success"
        /// and "data"; JSON text "null" yields a null result.
        /// </summary>
        public static ApiResult<T> FromJson(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<ApiResult<T>>(json,
             new System.Text.Json.JsonSerializerOptions
             {
                 WriteIndented = true,
                 PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
             });
        }
    }
}
