using System.Text.Json.Serialization;

namespace BriroTixWu.WebApi
{
	/// <summary>
	/// Base for requests that carry a licence key, serialised as "license_key".
	/// </summary>
	public class LicenseKeyRequest
	{
		private string licenseKey;

		[JsonPropertyName ("license_key")]
		public string LicenseKey {
			get { return licenseKey; }
			set { this.licenseKey = value; }
		}
	}
}
