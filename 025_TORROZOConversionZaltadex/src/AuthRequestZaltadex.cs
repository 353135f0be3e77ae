/*
 * Login request body whose account and password map to the same JSON keys under both
 * Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;

namespace TORROZO.Conversion.Zaltadex
{
    public class AuthRequestZaltadex
    {
        [JsonProperty("userAccount"), System.Text.Json.Serialization.JsonPropertyName("userAccount")]
        public string UserAccount { get; set; }
        [JsonProperty("pwd"), System.Text.Json.Serialization.JsonPropertyName("pwd")]
        public string Password { get; set; }
    }
}
