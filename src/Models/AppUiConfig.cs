/*
 * Carries UI text, links and banner settings supplied by the server inside the ui_config object of
 * the config reply. Each property is bound to one snake_case JSON key, and a key that is missing
 * leaves its string property null.
 */
using System.Text.Json.Serialization;

namespace TorlaVan.Models
{
    public class AppUiConfig
    {
        [JsonPropertyName("about_title")]
        public string AboutTitle { get; set; }

        [JsonPropertyName("about_message")]
        public string AboutMessage { get; set; }

        [JsonPropertyName("about_button_text")]
        public string AboutButtonText { get; set; }

        /// <summary>
        /// Button and status label strings arrive as plain text, and any of them may be null, so
        /// display code needs its own fallback.
        /// </summary>
        [JsonPropertyName("connect_btn_text")]
        public string ConnectBtnText { get; set; }

        [JsonPropertyName("disconnect_btn_text")]
        public string DisconnectBtnText { get; set; }

        [JsonPropertyName("status_connected_text")]
        public string StatusConnectedText { get; set; }

        [JsonPropertyName("status_disconnected_text")]
        public string StatusDisconnectedText { get; set; }

        [JsonPropertyName("website_url")]
        public string WebsiteUrl { get; set; }

        [JsonPropertyName("telegram_channel_url")]
        public string TelegramChannelUrl { get; set; }

        [JsonPropertyName("telegram_bot_url")]
        public string TelegramBotUrl { get; set; }

        [JsonPropertyName("support_url")]
        public string SupportUrl { get; set; }

        /// <summary>
        /// Defaults to false when the key is absent, whether or not BannerText holds a value.
        /// </summary>
        [JsonPropertyName("banner_enabled")]
        public bool BannerEnabled { get; set; }

        [JsonPropertyName("banner_text")]
        public string BannerText { get; set; }
    }
}
