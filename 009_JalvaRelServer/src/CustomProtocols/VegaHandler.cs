/*
 * Reads LoRa data for a device from a VEGA server through a WebSocket archive query. GetDataset
 * logs in with the server-wide credentials and requests archive data from readFrom to now, with
 * readFrom held to no earlier than 30 days back. It parses only the earliest dataset that is more
 * than a second newer than readFrom. ReadData blocks on that task and wraps the result as a raw
 * F73 block plus one measure of addressed values. Failures are logged and reported as
 * disconnected.
 */
using JalvaRel.IO.Core;
using JalvaRel.Lora;
using JalvaRel.Server.DB;
using System;
using System.Threading.Tasks;
using System.Linq;
using Vega.Connector;
using System.Collections.Generic;

namespace JalvaRel.Server.CustomProtocols
{
    [HandlerDeviceType(TYPE)]
    public class VegaHandler : ICustomProtocolHandler
    {
        public const string TYPE = "VEGA-Server";
        private const uint ID_IP = 2u;
        private const uint ID_PORT = 3u;
        private const uint ID_VEGA_DEVICEID = 21u;
        public string DeviceType => TYPE;
        public CustomProtocolHandlerType Type => CustomProtocolHandlerType.Default;
        public string ProtocolId => null;
        public bool CanConvertValue => false;
        public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
        {
            try
            {
                Task<LoraDataset> datasetTask = GetDataset(device, readFrom);
                // Wait blocks the calling thread. An exception from the task surfaces here and is
                // handled by the catch below.
                datasetTask.Wait();

                // With no new dataset and readFrom under two days old, the device counts as
                // connected but returns no data. Otherwise the code falls through, and the null
                // result is dereferenced below, which the catch turns into Disconnected.
                if (datasetTask.Result == null)
                    if ((DateTime.Now - readFrom).TotalDays < 2)
                        return AddressRelatedList.Connected;

                var list = new AddressRelatedList
                {
                    BlockResult = new IO.F73.Function73ResultBlocks
                    {
                        Time = datasetTask.Result.Time,
                    },
                    HasConnected = true
                };

                list.BlockResult.Blocks.Add(new IO.F73.F73Block(datasetTask.Result.Raw, datasetTask.Result.Port));
                
                JalvaRel.Server.CustomProtocols.CustomMeasure measure = new CustomMeasure()
                {
                    Time = datasetTask.Result.Time,
                };
                
                foreach (LoraAddressedData data in datasetTask.Result.AddressData)
                {
                    // If an address appears twice, measure.Add keeps its first value.
                    measure.Add(new KeyValuePair<uint, double>(data.Address, data.Value));
                }

                list.Measures.Add(measure);
                return list;
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc, device.UniqueId);
                return AddressRelatedList.Disconnected;
            }
        }

        public static async Task<LoraDataset> GetDataset(DeviceInfo device, DateTime readFrom)
        {
            // For example, a readFrom 45 days ago is moved to 30 days ago before querying.
            DateTime min = DateTime.Now.Subtract(TimeSpan.FromDays(30));
            if (readFrom < min)
                readFrom = min;

            // If the IP, port or device id attribute is missing, nothing is queried and null is
            // returned.
            if(device.Attributes.TryGetValue(ID_IP, out string address))
            {
                if (device.Attributes.TryGetValue(ID_PORT, out string port))
                {
                    if(device.Attributes.TryGetValue(ID_VEGA_DEVICEID, out string deviceId))
                    {
                        using (VegaClient client = new VegaClient("ws://" + address + ":" + port))
                        {
                            await client.ConnectAsync();
                            await client.AuthAsync(ServerVariables.Factory.AuthUser, ServerVariables.Factory.AuthPass);

                            if (!client.IsAuthorized)
                                throw new Exception("Authorization error");

                            var dataJson = await client.GetArchiveDataAsync(deviceId, readFrom, DateTime.Now);
                            if (dataJson == null)
                                throw new Exception("Empty response!");
                            
                            client.Close();

                            var json = dataJson.Datasets
                                    .Where(s => s.Time.ToLocalTime() > readFrom.AddSeconds(1))
                                    .OrderBy(d => d.Time)
                                    .FirstOrDefault();
                            
                            if (json != null)
                                return JalvaRel.Lora.LoraDataParserManager.Parse(json.DataAsByteArray(), json.Time.ToLocalTime(), dataJson.AppEUI, json.Port);
                        }
                    }
                }
            }

            return null;
        }

        private static void OutDebugMessage(Exception exc, uint device)
        {
            ServerLog.Instance.Write("VEGA: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device);
        }
    }
}
