using System.Text.Json.Serialization;

namespace BriroTix.Licensing.Requests
{

    /// <summary>
    /// Serialises license_key from the base class, plus version_time and login_email.
    /// </summary>
    public class RegisterComputerRequest : LicenseKeyRequest
    {
        [JsonPropertyName("version_time")]
        public long VersionTime { get; set; }

        [JsonPropertyName("login_email")]
        public string LoginEmail { get; set; }
    }
}
