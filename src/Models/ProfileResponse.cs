/*
 * Holds a deserialized profile reply with status, plan tier and plan expiry plus message and
 * detail text; IsSuccess is computed from Status and is not serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace TorlaVan.Models
{
    public class ProfileResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("plan_tier")]
        public string PlanTier { get; set; }

        /// <summary>
        /// Kept as raw text, because nothing here parses it into a date.
        /// </summary>
        [JsonPropertyName("plan_expires_at")]
        public string PlanExpiresAt { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("detail")]
        public string Detail { get; set; }

        [JsonIgnore]
        public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
    }
}
