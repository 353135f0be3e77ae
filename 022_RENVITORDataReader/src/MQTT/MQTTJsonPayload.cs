/*
 * Builds and reads the JSON message body that carries a device id together with a DeviceData in
 * its byte form, UTF-8 encoded. Create and TryParse are inverses.
 */
using RENVITOR.Data.Dataset;
using Newtonsoft.Json;
using System.Text;

namespace RENVITOR.DataReader.MQTT
{
    public class MQTTJsonPayload
    {
        #region ---- Body Structure ----

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Newtonsoft.Json writes a byte[] as a base64 string, so "data" is text inside the JSON.
        /// </summary>
        [JsonProperty("data")]
        public byte[] Data { get; set; }

        #endregion

        #region ---- Serialization ----

        public static byte[] Create(string id, DeviceData data)
        {
            // ver.1
            var map = new MQTTJsonPayload()
            {
                Id = id,
                Data = data.ToByteArray()
            };

            var json = JsonConvert.SerializeObject(map);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Any failure returns false. This includes null input, invalid JSON, a JSON null (map is
        /// null), or DeviceData.Parse throwing. When Parse is what fails, id already holds the
        /// parsed value.
        /// </summary>
        public static bool TryParse(byte[] data, out string id, out DeviceData dataset)
        {
            id = null;
            dataset = null;

            try
            {
                // ver.1
                var json = Encoding.UTF8.GetString(data);
                var map = JsonConvert.DeserializeObject<MQTTJsonPayload>(json);
                id = map.Id;
                dataset = DeviceData.Parse(map.Data);

                return true;
            }
            catch                
            { }

            return false;
        }

        #endregion
    }
}
