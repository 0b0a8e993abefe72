/*
 * Holds a deserialized login reply of status, token, web username and message or detail text;
 * IsSuccess is computed from Status rather than read from JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace TorlaVan.Models
{
    public class LoginResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("token")]
        public string Token { get; set; }

        [JsonPropertyName("web_username")]
        public string WebUsername { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("detail")]
        public string Detail { get; set; }

        /// <summary>
        /// A null Status gives false, while "SUCCESS" gives true.
        /// </summary>
        [JsonIgnore]
        public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
    }
}
