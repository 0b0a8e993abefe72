/*
 * Holds a deserialized reply of status, message and detail text; IsSuccess compares Status to
 * "success" ignoring case.
 */
using System;
using System.Text.Json.Serialization;

namespace TorlaVan.Models
{
    public class RegisterIpResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("detail")]
        public string Detail { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed flag out of serialized output.
        /// </summary>
        [JsonIgnore]
        public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
    }
}
