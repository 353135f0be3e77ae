// Stand-in for Vega.Connector.Json's "get_data_resp" message of the Vega server: the stored uplinks of a device.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Vega.Connector.Json
{
    public class GetDataResponse
    {
        [JsonProperty("status")]
        public bool Status { get; set; }

        [JsonProperty("devEui")]
        public string DevEUI { get; set; }

        [JsonProperty("appEui")]
        public string AppEUI { get; set; }

        [JsonProperty("data_list")]
        public List<DataListItem> Datasets { get; set; } = new List<DataListItem>();
    }
}
