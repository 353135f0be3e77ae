/*
 * Subscribes over MQTT to one app's data topic, splits each received payload into DAT frames and
 * caches them per sensor, keyed by the time read from each frame's header. Start must run first:
 * it builds the client, attaches a handler that reconnects after a disconnect, connects and
 * subscribes, and only then attaches the message handler. Frames are kept only for sensors whose
 * key is already in PollInformation, and they accumulate in PendingData. Stop sets the flag that
 * stops reconnection before it disconnects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalvaRel.Data;
using JalvaRel.Server;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;
using TORROZO.Conversion;
using TORROZO.Conversion.Elmerix;
using DALNORIO.AppLevel.Data;
using DALNORIO.AppLevel.Data.Dat;
using DALNORIO.AppLevel.Data.Stack;
using DALNORIO.AppLevel.Sever.Dataset;

namespace DALNORIO.AppLevel.Sever
{
    public class MQTTDataProvider : IDataProvider, IDisposable
    {
        /// <summary>
        /// The port defaults to 1883, the standard unencrypted MQTT port; the single topic filter
        /// is built from the app key.
        /// </summary>
        public MQTTDataProvider(string address, string appkey, int port = 1883)
        {
            Address = address;
            Port = port;
            TopicFilter = new[] {
                new MqttTopicFilter()
                {
                Topic= $"$app/{appkey}/2/data"
                }
            };
        }

        /// <summary>
        /// Joins the three values with "/", e.g. host "h", key "k" and port 1883 give "h/k/1883".
        /// </summary>
        public static string GetKey(string address, string appkey, int port)
        {
            return string.Format("{0}/{1}/{2}", address, appkey, port);
        }

        public bool Log { get; set; }
        public string LogPath { get; set; }

        private object FileLock { get; } = new object();

        /// <summary>
        /// Volatile because Stop writes it on one thread while the disconnect handler reads it on
        /// another.
        /// </summary>
        private volatile bool stopped;

        public string Address { get; }
        public int Port { get; }

        /// <summary>
        /// Keys are sensor id strings as produced in ProcessPayload; only frames from sensors
        /// present here are cached.
        /// </summary>
        public ConcurrentDictionary<string, DateTime>
            PollInformation { get; } = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Per sensor key, the frames received, indexed by their time; a second frame with the same
        /// time is dropped by TryAdd.
        /// </summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<DateTime, ElmerixPdData>>
            PendingData { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<DateTime, ElmerixPdData>>();


        public MqttTopicFilter[] TopicFilter { get; set; }

        public IMqttClientOptions Options { get; private set; }


        public event DataReceivedEventHandler DataReceived;

        private void OnDataReceivedAsync(object state)
        {
            var e = state as DataReceivedEventArgs;
            if (e != null) OnDataReceived(e);
        }

        protected virtual void OnDataReceived(DataReceivedEventArgs e)
        {
            DataReceived?.Invoke(this, e);
        }

        public async Task Start()
        {
            stopped = false;
            // Both timeouts are 60 seconds and a packet may be up to 50 × 1024 × 1024 bytes.
            Options = new MqttClientOptionsBuilder().WithTcpServer(Address, Port)                
                                                .WithCommunicationTimeout(TimeSpan.FromSeconds(60))
                                                .WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
                                                .WithMaximumPacketSize(50*1024*1024)
                                                .Build();

            var factory = new MqttFactory();
            Client = factory.CreateMqttClient() as MqttClient;

            // After a disconnect it waits 5 seconds and reconnects, unless Stop was called.
            // TryConnect also subscribes again.
            Client.UseDisconnectedHandler(
                async (e) =>
                {
                    ServerLog.Instance.Write($"RENVITOR-DATMQTT: {e}", ServerLogType.DataRead, ServerLogGroup.Error);
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    if (!stopped) await TryConnect(Options);
                });

            await TryConnect(Options);


            Client.UseApplicationMessageReceivedHandler(MqttHandler);
        }

        public System.Diagnostics.Stopwatch LogWatch { get; set; }

        /// <summary>
        /// Parses the payload as a DAT file and reads its generation time, a number whose digits
        /// follow yyyyMMddHHmmssfff, then marks the result as local time. Returns false when the
        /// parser gives null, when any step throws, or when the year is not after 2000; the caller
        /// then ignores result.
        /// </summary>
        private static bool TryParseTime(byte[] data, out DateTime result)
        {
            result = DateTime.MinValue;
            try
            {
                using (var ms = new MemoryStream(data))
                {
                    var file = DatFileParser.Parse(ms, false);
                    if (file == null) return false;
                    var header = file.Header;
                    result = DateTime.ParseExact(header.fileGenerationTime.ToString(), "yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
                    result = new DateTime(result.Ticks, DateTimeKind.Local);
                    return result.Year > 2000;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every exception is logged and swallowed, so one bad message does not escape into the
        /// client's receive path.
        /// </summary>
        public void MqttHandler(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                // проверяем корректность данных
                if (e.ApplicationMessage.Topic.Contains("/data"))
                {                    
                    ProcessPayload(e.ApplicationMessage.Payload);
                }

            }
            catch (Exception ex)
            {
                ServerLog.Instance.Write($"RENVITOR-DATMQTT: {ex}", ServerLogType.DataRead, ServerLogGroup.Error);
            }
        }

        /// <summary>
        /// The out value frm is filled once by the parse call, so every piece in the loop gets the
        /// same sensor id from that one header; the id bytes are read in reversed order.
        /// </summary>
        private void ProcessPayload(byte[] payload)
        {
            foreach (var bytes in DatFileTools.ParseFrameAsByteArray(payload, out var frm))
            {

                var id = SensorId.FromArrayInversed(frm.Header.SensorID.Convert());
                var key = id.ToString();

                if (PollInformation.ContainsKey(key))
                {
                    // push data to cache
                    ConcurrentDictionary<DateTime, ElmerixPdData> dict;
                    if (!PendingData.TryGetValue(key, out dict))
                    {
                        dict = new ConcurrentDictionary<DateTime, ElmerixPdData>();
                        PendingData.TryAdd(key, dict);
                    }

                    // Falls back to the local receive time when the frame's own time cannot be
                    // read.
                    DateTime time = DateTime.Now;
                    if (TryParseTime(bytes, out var d))
                    {
                        time = d;
                    }

                    var data = new ElmerixPdData(time, id, bytes);
                    dict.TryAdd(time, data);
                }
            }
        }

        /// <summary>
        /// Subscribes only after ConnectAsync succeeds; any failure is swallowed, so Start returns
        /// normally even when the broker cannot be reached.
        /// </summary>
        private async Task TryConnect(IMqttClientOptions options)
        {
            try
            {
                await Client.ConnectAsync(options);
                if (TopicFilter != null) await Client.SubscribeAsync(TopicFilter);
            }
            catch { }
        }

        /// <summary>
        /// The flag is set before disconnecting so the disconnect handler sees it after its
        /// 5-second wait and does not reconnect.
        /// </summary>
        public async Task Stop()
        {
            stopped = true;
            if (Client != null) await Client.DisconnectAsync();
        }

        public MqttClient Client { get; private set; }

        /// <summary>
        /// False before Start, since Client is null until then.
        /// </summary>
        public bool IsConnected => Client != null && Client.IsConnected;

        public void Dispose()
        {
            try
            {
                Client?.Dispose();
            }
            catch
            {

            }
        }
    }
}
