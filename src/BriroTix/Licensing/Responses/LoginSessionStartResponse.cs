using BriroTix.WebData;
using System.Text.Json.Serialization;

namespace BriroTix.Licensing.Responses
{

    public class LoginSessionStartResponse : BaseResponse
    {
        [JsonPropertyName("state")]
        public string State { get; set; }

        /// <summary>
        /// Writes State, a comma, then whatever the base type's ToString returns.
        /// </summary>
        public override string ToString() { return State + "," + base.ToString(); }
    }
}
