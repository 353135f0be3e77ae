/*
 * Builds and reads the JSON body that asks for a device's data over a time range from From to To,
 * UTF-8 encoded.
 */
using RENVITOR.Data.Dataset;
using Newtonsoft.Json;
using System;
using System.Text;

namespace RENVITOR.DataReader.MQTT
{
    public class MQTTJsonRequest
    {
        #region ---- Body Structure ---- 

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("from")]
        public DateTime From { get; set; }

        [JsonProperty("to")]
        public DateTime To { get; set; }

        #endregion

        #region ---- Serialization ---- 

        public static byte[] Create(string id, DateTime from, DateTime to)
        {
            var map = new MQTTJsonRequest()
            {
                Id = id,
                From = from,
                To = to
            };

            var json = JsonConvert.SerializeObject(map);
            return Encoding.UTF8.GetBytes(json);
        }

        public static bool TryParse(byte[] data, out MQTTJsonRequest request)
        {
            request = null;
            try
            {
                var json = Encoding.UTF8.GetString(data);
                // Missing fields keep their defaults: Id is null and the dates are
                // DateTime.MinValue. A JSON null yields a null request while still returning true.
                request = JsonConvert.DeserializeObject<MQTTJsonRequest>(json);
                return true;
            }
            catch
            { }
            return false;
        }

        #endregion
    }
}
