/*
 * Holds the server's configuration reply, read with System.Text.Json by mapping snake_case keys
 * onto properties, with UI settings nested under ui_config.
 */
using System;
using System.Text.Json.Serialization;

namespace TorlaVan.Models
{
    public class AppConfigResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; }

        [JsonPropertyName("update_available")]
        public bool UpdateAvailable { get; set; }

        [JsonPropertyName("update_url")]
        public string UpdateUrl { get; set; }

        /// <summary>
        /// This default stays only when the primary_dns key is absent; an explicit JSON null
        /// replaces it with null.
        /// </summary>
        [JsonPropertyName("primary_dns")]
        public string PrimaryDns { get; set; } = "203.0.113.10";

        [JsonPropertyName("secondary_dns")]
        public string SecondaryDns { get; set; } = "203.0.113.11";

        [JsonPropertyName("announcement")]
        public string Announcement { get; set; }

        [JsonPropertyName("ui_config")]
        public AppUiConfig UiConfig { get; set; }

        /// <summary>
        /// Never serialized. It is true only when Status equals "success" in any letter case, so a
        /// null status gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
    }
}
