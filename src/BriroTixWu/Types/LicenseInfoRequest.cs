using System.Text.Json.Serialization;
using BriroTixWu.WebApi;

namespace BriroTixWu.Types
{
	/// <summary>
	/// Serialised with license_key from the base class plus version_time and login_email.
	/// </summary>
	public class LicenseInfoRequest : LicenseKeyRequest
	{
		private long versionTime;
		private string loginEmail;

		[JsonPropertyName ("version_time")]
		public long VersionTime {
			get { return versionTime; }
			set { this.versionTime = value; }
		}

		[JsonPropertyName ("login_email")]
		public string LoginEmail {
			get { return loginEmail; }
			set { this.loginEmail = value; }
		}
	}
}
