/*
 * Carries a username and password, serialized under the lowercase JSON keys username and password.
 */
using System.Text.Json.Serialization;

namespace TorlaVan.Models
{
    public class LoginRequest
    {
        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }
    }
}
