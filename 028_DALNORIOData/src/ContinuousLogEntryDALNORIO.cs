/*
 * Payload for log entries whose JSON uses the short keys rs, ai and sk to keep each row small.
 */
using Newtonsoft.Json;

namespace DALNORIO.Data
{
    public class ContinuousLogEntryDALNORIO
    {
        [JsonProperty("rs")]
        public int Rssi { get; set; }
        [JsonProperty("ai")]
        public int Interval{ get; set; }
        [JsonProperty("sk")]
        public string SenderKey { get; set; }
    }
}
