// Stand-in for Vega.Connector.Json's packet record: one uplink of a device in a "get_data_resp" of the Vega server.
using System;
using Newtonsoft.Json;

namespace Vega.Connector.Json
{
    public class DataListItem
    {
        [JsonProperty("ts")]
        public long Ts { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("rssi")]
        public int Rssi { get; set; }

        /// <summary>Payload as hex text.</summary>
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonIgnore]
        public DateTime Time => DateTimeOffset.FromUnixTimeMilliseconds(Ts).UtcDateTime;

        public byte[] DataAsByteArray()
        {
            var data = Data ?? string.Empty;
            var bytes = new byte[data.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(data.Substring(2 * i, 2), 16);
            }
            return bytes;
        }
    }
}
