/*
 * Answer of the trial server's register-time call: the first registration time of this computer id
 * and the promotion and minutes-trial data sent with it.
 */
using System.Text.Json.Serialization;
using BriroTix.WebData;

namespace TrialModels
{
    public class RegisterTimeResponse : BaseResponse
    {
        [JsonPropertyName("register_time")]
        public string RegisterTime { get; set; }

        [JsonPropertyName("promotion_available")]
        public bool PromotionAvailable { get; set; }

        [JsonPropertyName("promotion_discount")]
        public int PromotionDiscount { get; set; }

        [JsonPropertyName("product_id")]
        public int ProductId { get; set; }

        [JsonPropertyName("minutes_allowed")]
        public int? MinutesAllowed { get; set; }
    }
}
