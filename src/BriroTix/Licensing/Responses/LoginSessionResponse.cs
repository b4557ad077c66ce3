using BriroTix.WebData;
using System.Text.Json.Serialization;

namespace BriroTix.Licensing.Responses
{
    /// <summary>
    /// The nullable members stay null when the server omits a field, so a missing value can be told
    /// apart from zero.
    /// </summary>
    public class LoginSessionResponse : BaseResponse
    {
        [JsonPropertyName("result_code")]
        public string ResultCode { get; set; }

        [JsonPropertyName("license_flags")]
        public int? LicenseFlags { get; set; }

        [JsonPropertyName("login_provider_error_code")]
        public string LoginProviderErrorCode { get; set; }

        [JsonPropertyName("computer_id")]
        public string ComputerId { get; set; }

        [JsonPropertyName("user_email")]
        public string UserEmail { get; set; }

        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; }

        [JsonPropertyName("max_version_time")]
        public long? MaxVersionTime { get; set; }

        [JsonPropertyName("max_users")]
        public int? MaxUsers { get; set; }

        [JsonPropertyName("failure_message")]
        public string FailureMessage { get; set; }

        /// <summary>
        /// Writes only whether a license key is present, never the key itself. ResultCode and
        /// UserEmail are left out.
        /// </summary>
        public override string ToString() { return $"{LoginProviderErrorCode},{ComputerId},{LicenseKey!=null},{LicenseFlags},{MaxVersionTime},{MaxUsers},{FailureMessage},{base.ToString()}"; }
    }
}
