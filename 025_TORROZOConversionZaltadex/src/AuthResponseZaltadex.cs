/*
 * Login response whose token is nested under data; Data stays null when that key is absent, so
 * check it before reading Data.Token.
 */
using Newtonsoft.Json;

namespace TORROZO.Conversion.Zaltadex
{
    public class AuthResponseZaltadex : ResponseBaseZaltadex
    {
        [JsonProperty("data"), System.Text.Json.Serialization.JsonPropertyName("data")]
        public AuthResponseDataZaltadex Data { get; set; }
    }
    public class AuthResponseDataZaltadex
    {
        [JsonProperty("token"), System.Text.Json.Serialization.JsonPropertyName("token")]
        public string Token { get; set; }
    }
}
