using BriroTix.WebData;
using System.Text.Json.Serialization;

namespace BriroTix.Licensing.Responses
{
    /// <summary>
    /// Adds MaxComputers and MaxUsers to the fields ComputerStateResponse has. The nullable members
    /// stay null when omitted.
    /// </summary>
    public class ComputerRegisterResponse : BaseResponse
    {
        [JsonPropertyName("registered")]
        public bool Registered { get; set; }

        [JsonPropertyName("license_flags")]
        public int? LicenseFlags { get; set; }

        ///
        /// Maximum number of computers that can be registered for a license.
        ///
        [JsonPropertyName("max_computers")]
        public int? MaxComputers { get; set; }

        [JsonPropertyName("max_users")]
        public int? MaxUsers { get; set; }

        [JsonPropertyName("max_version_time")]
        public long? MaxVersionTime { get; set; }

        [JsonPropertyName("validation_error_code")]
        public string ValidationErrorCode { get; set; }

        /// <summary>
        /// Null values print as nothing. A response with no flags and three computers starts
        /// "True,,3,".
        /// </summary>
        public override string ToString() { return $"{Registered},{LicenseFlags},{MaxComputers},{MaxUsers},{MaxVersionTime},{ValidationErrorCode},{base.ToString()}"; }
    }
}
