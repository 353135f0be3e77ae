using System;
using System.Collections.Concurrent;
using System.Linq;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using DALNORIO.AppLevel.Sever;

namespace JalvaRel.Server.CustomProtocols.AppLevel
{
    /// <summary>
    /// RENVITOR-DATMQTT: the DAT files of a sensor published on its application's data topic of an MQTT broker.
    /// Attributes: 2/3 = the broker, 18 = the application key, 21 = the sensor id (as SensorId prints it). Each file
    /// received since the last read is stored as one dataset, the whole file in its block 0 (ElmerixDatPdHandler).
    /// </summary>
    [HandlerDeviceType("RENVITOR-DATMQTT", CustomProtocolHandlerType.Default)]
    public class DATMQTTHandler : ICustomProtocolHandler
    {
        /// <summary>
        /// One provider per broker and application key, shared by the devices (sensors) there.
        /// </summary>
        private ConcurrentDictionary<string, MQTTDataProvider> Providers { get; } = new ConcurrentDictionary<string, MQTTDataProvider>();
        private object CreateLock { get; } = new object();

        public string DeviceType => "RENVITOR-DATMQTT";

        public CustomProtocolHandlerType Type => CustomProtocolHandlerType.Default;

        public string ProtocolId => null;

        public bool CanConvertValue => false;

        public bool CanLimitValue => false;

        public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
        {
            try
            {
                if (!device.Attributes.TryGetValue((uint)BaseDeviceAttribute.Ip, out string ip)
                    || !device.Attributes.TryGetValue((uint)BaseDeviceAttribute.Port, out string p)
                    || !device.Attributes.TryGetValue((uint)BaseDeviceAttribute.AppKey, out string appkey)
                    || !device.Attributes.TryGetValue((uint)BaseDeviceAttribute.ConnectionDeviceId, out string sensor))
                {
                    throw new Exception($"{DeviceType}: Unsupported connection type!");
                }

                int port = Convert.ToInt32(p);
                string key = MQTTDataProvider.GetKey(ip, appkey, port);
                MQTTDataProvider provider;

                // Started once; after that the provider reconnects by itself.
                lock (CreateLock)
                {
                    if (!Providers.TryGetValue(key, out provider))
                    {
                        provider = new MQTTDataProvider(ip, appkey, port);
                        Providers.TryAdd(key, provider);
                        provider.Start().Wait();
                    }
                }

                // The provider keeps the files of registered sensors only.
                provider.PollInformation[sensor] = readFrom;

                var result = new AddressRelatedList() { HasConnected = provider.IsConnected, IsFaulted = false };

                if (provider.PendingData.TryGetValue(sensor, out var files))
                {
                    foreach (var time in files.Keys.OrderBy(t => t))
                    {
                        // Files not newer than the last stored dataset are dropped.
                        if (!files.TryRemove(time, out var file) || time <= readFrom)
                            continue;

                        var measure = new CustomMeasure() { Time = time };
                        measure.BlockResult = new Function73ResultBlocks() { Time = time };
                        measure.BlockResult.Blocks.Add(new F73Block(file.Content, 0, false));
                        result.Measures.Add(measure);
                    }
                }

                if (result.Measures.Count > 0)
                    ServerLog.Instance.Write($"Received datasets: {result.Measures.Count}", ServerLogType.DataRead, ServerLogGroup.Message, device.UniqueId);

                return result;
            }
            catch (Exception e)
            {
                ServerLog.Instance.Write("RENVITOR-DATMQTT: " + e.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
                return AddressRelatedList.Disconnected;
            }
        }
    }
}
