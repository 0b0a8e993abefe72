/*
 * Carries only a token, serialized under the JSON key token.
 */
using System.Text.Json.Serialization;

namespace TorlaVan.Models
{
    public class RegisterIpRequest
    {
        [JsonPropertyName("token")]
        public string Token { get; set; }
    }
}
