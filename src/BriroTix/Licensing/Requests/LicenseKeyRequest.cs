using System.Text.Json.Serialization;

namespace BriroTix.Licensing.Requests
{
    /// <summary>
    /// Body for the calls that send only the key, as license_key.
    /// </summary>
    public class LicenseKeyRequest
    {
        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; }
    }
}
