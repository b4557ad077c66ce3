using System.Text.Json;

namespace BriroTix.WebData
{
	public class MyResponse<T>
	{
		private bool success;
		private T data;

		public bool Success {
			get { return success; }
			set { this.success = value; }
		}

		public T Data {
			get { return data; }
			set { this.data = value; }
		}

		/// <summary>
		/// The camelCase policy maps the properties to "success" and "data". WriteIndented has no
		/// effect when reading. A JSON "null" body yields null.
		/// </summary>
		public static MyResponse<T> FromJson (string json)
		{
			JsonSerializerOptions options = new JsonSerializerOptions ()
			{
				WriteIndented = true,
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase
			};
			return JsonSerializer.Deserialize<MyResponse<T>> (json, options);
		}
	}
}
