using BriroTix.WebData;
using System.Text.Json.Serialization;

namespace BriroTix.Licensing.Responses
{
    public class ComputerStateResponse : BaseResponse
    {
        [JsonPropertyName("registered")]
        public bool Registered { get; set; }

        /// <summary>
        /// Nullable, so a missing field stays null. Registered is a plain bool and reads false when
        /// absent.
        /// </summary>
        [JsonPropertyName("license_flags")]
        public int? LicenseFlags { get; set; }

        [JsonPropertyName("max_version_time")]
        public long? MaxVersionTime { get; set; }

        [JsonPropertyName("validation_error_code")]
        public string ValidationErrorCode { get; set; }

        public override string ToString() { return $"{Registered},{LicenseFlags},{MaxVersionTime},{ValidationErrorCode},{base.ToString()}"; }
    }
}
