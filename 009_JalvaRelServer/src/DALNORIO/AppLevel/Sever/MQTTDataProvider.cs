/*
 * Receives dat-format PD files over MQTT and queues them per sensor. Start builds the client
 * options, connects, subscribes to the app's data topic and installs a disconnect handler. That
 * handler waits five seconds and reconnects unless Stop has set the stopped flag. Each message
 * whose topic contains "/data" is split into data blocks. A block is stored in PendingData, keyed
 * by sensor and then by file time, only if its sensor id is already a key in PollInformation. Both
 * maps are public concurrent dictionaries that other code fills and drains.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using TORROZO.Conversion.Elmerix;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DALNORIO.AppLevel.Sever
{

    /// <summary>
    /// Поставщик данных по протоколу MQTT.
    /// </summary>
    public class MQTTDataProvider : DALNORIO.AppLevel.Data.IDataProvider, IDisposable
    {


        /// <summary>
        /// Зафиксировать работу с файлом.
        /// </summary>
        private System.Object FileLock { get; } = new object();

        /// <summary>
        /// Работа завершена вызовом Stop.
        /// </summary>
        private volatile Boolean stopped;

        /// <summary>
        /// Опрашиваемые устройства.
        /// </summary>
        public ConcurrentDictionary<string, DateTime> PollInformation { get; } = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Ожидающие данные.
        /// </summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<DateTime, Dataset.ElmerixPdData>> PendingData { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<DateTime, Dataset.ElmerixPdData>>();

        /// <summary>
        /// Создать поставщика данных по протоколу MQTT.
        /// </summary>
        public MQTTDataProvider(String address,  String appkey, Int32 port = 1883)
        {
            this.Address = address;
            this.Port = port;

            // Only one topic is subscribed, "$app/<appkey>/2/data". TopicFilter stays settable,
            // and TryConnect skips subscribing when it is null.
            TopicFilter = new MQTTnet.MqttTopicFilter[]
            {
                new MQTTnet.MqttTopicFilter()  { Topic = "$app/" + appkey + "/2/data" }
            };
        }

        /// <summary>
        /// Получить ключ соединения.
        /// </summary>
        public static String GetKey(String address, String appkey, Int32 port)
        {
            // Joins the three values with slashes; for example ("host", "k1", 1883) gives
            // "host/k1/1883".
            return String.Format("{0}/{1}/{2}", address, appkey, port);
        }

        /// <summary>
        /// Вести журнал операций.
        /// </summary>
        public Boolean Log { get; set; }

        /// <summary>
        /// Каталог с журналом операций.
        /// </summary>
        public String LogPath { get; set; }


        /// <summary>
        /// Адрес сервера MQTT.
        /// </summary>
        public String Address { get; }

        /// <summary>
        /// Порт сервера MQTT.
        /// </summary>
        public Int32 Port { get; }

        /// <summary>
        /// Фильтр топиков MQTT.
        /// </summary>
        public MQTTnet.MqttTopicFilter[] TopicFilter { get; set; }

        /// <summary>
        /// Параметры подключения.
        /// </summary>
        public MQTTnet.Client.Options.IMqttClientOptions Options { get; private set; }

        /// <summary>
        /// Пришли данные.
        /// </summary>
        public event DALNORIO.AppLevel.Data.DataReceivedEventHandler DataReceived;

        /// <summary>
        /// Обработать принятые аргументы.
        /// </summary>
        private void OnDataReceivedAsync(Object state)
        {
            // State of any other type is ignored, so DataReceived is raised only for
            // DataReceivedEventArgs.
            var e = state as DALNORIO.AppLevel.Data.DataReceivedEventArgs;
            if (e != null)
                OnDataReceived(e);
        }

        /// <summary>
        /// Обработать принятые аргументы.
        /// </summary>
        protected virtual void OnDataReceived(DALNORIO.AppLevel.Data.DataReceivedEventArgs e)
        {
            DataReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Запустить подключение.
        /// </summary>
        public async System.Threading.Tasks.Task Start()
        {
            // Options are rebuilt on every Start. They set a 60-second communication timeout and
            // keep-alive, and accept packets up to 50 × 1024 × 1024 = 52,428,800 bytes.
            this.Options = new MqttClientOptionsBuilder()
                            .WithTcpServer(Address, Port)
                            .WithCommunicationTimeout(TimeSpan.FromSeconds(60))
                            .WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
                            .WithMaximumPacketSize(50 * 1024 * 1024)
                            .Build();

            var factory = new MQTTnet.MqttFactory();
            // Cleared before the handlers are attached, so calling Start again after Stop
            // re-enables automatic reconnection.
            this.stopped = false;
            // The "as" cast yields null for any client type other than the concrete MqttClient,
            // which the Client property requires.
            this.Client = factory.CreateMqttClient() as MQTTnet.Client.MqttClient;


            Client.UseDisconnectedHandler(async (e) =>
            {
                // Logs the disconnect details before the delay, so each drop is recorded even when
                // no reconnect follows.
                JalvaRel.Server.ServerLog.Instance.Write("RENVITOR-DATMQTT: " + e.ToString(), JalvaRel.Server.ServerLogType.DataRead, JalvaRel.Server.ServerLogGroup.Error);
                await Task.Delay(TimeSpan.FromSeconds(5));
                // Checked after the 5-second delay, so a Stop issued during the wait still
                // prevents the reconnect.
                if (stopped)
                    return;
                await TryConnect(Options);
            });
            // Failures are swallowed inside TryConnect, so Start completes even when the broker is
            // unreachable.
            await TryConnect(Options);

            this.Client.UseApplicationMessageReceivedHandler(this.MqttHandler);
        }

        /// <summary>
        /// Секундомер журнала операций.
        /// </summary>
        public Stopwatch LogWatch { get; set; }

        /// <summary>
        /// Попытаться определить время dat файла.
        /// </summary>
        private static Boolean TryParseTime(Byte[] data, out DateTime result)
        {
            // Result stays MinValue on every path that returns false.
            result = DateTime.MinValue;
            try
            {
                using (var stream = new System.IO.MemoryStream(data))
                {
                    var doc = DatFileParser.Parse(stream, false);
                    // A null document means the bytes did not parse as a dat file.
                    if (doc == null)
                        return false;
                    else
                    {
                        var header = doc.Header;   // Заголовок *.dat файла.
                        // The generation time's text must be exactly 17 digits: year, month, day,
                        // hour, minute, second and millisecond. Any other text throws, and the
                        // catch turns that into false.
                        result = DateTime.ParseExact(header.fileGenerationTime.ToString(), "yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);


                        // Only relabels the kind as Local without shifting ticks, so parsed times
                        // are comparable with the DateTime.Now fallback in ProcessPayload.
                        result = new DateTime(result.Ticks, DateTimeKind.Local);
                        // Times in year 2000 or earlier count as a failed parse, even though
                        // result keeps the parsed value.
                        return result.Year > 2000;


                    }
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Обработать данные MQTT.
        /// </summary>
        public void MqttHandler(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                // This is a substring test, so any topic containing "/data" is handled, not only
                // the subscribed one.
                if (e.ApplicationMessage.Topic.Contains("/data"))
                {
                    ProcessPayload(e.ApplicationMessage.Payload);
                }
            }
            catch (System.Exception exc)
            {
                // Errors are logged and not rethrown, so a bad payload doesn't propagate into the
                // client's message handler.
                JalvaRel.Server.ServerLog.Instance.Write("RENVITOR-DATMQTT: " + exc.ToString(), JalvaRel.Server.ServerLogType.DataRead, JalvaRel.Server.ServerLogGroup.Error);
            }

        }

        /// <summary>
        /// Обработать полезную нагрузку.
        /// </summary>
        private void ProcessPayload(byte[] payload)
        {
            // One payload may yield several data blocks. The sensor id for each block is read from
            // the same frame header.
            var datas = Data.Dat.DatFileTools.ParseFrameAsByteArray(payload, out DALNORIO.AppLevel.Data.Stack.DataFrame frame);
            foreach (var data in datas)
            {
                // The converted id bytes are read in reverse order. Its string form is the key
                // into both PollInformation and PendingData.
                var sensor = Data.Stack.SensorId.FromArrayInversed(frame.Header.SensorID.Convert());
                var id = sensor.ToString();

                // Data from sensors not registered in PollInformation is dropped. The DateTime
                // values in that map are not read here.
                if (this.PollInformation.ContainsKey(id))
                {
                    if (!PendingData.TryGetValue(id, out var device))
                    {
                        // The per-sensor time map is created on the first accepted block for that
                        // sensor.
                        device = new ConcurrentDictionary<DateTime, Dataset.ElmerixPdData>();
                        this.PendingData.TryAdd(id, device);
                    }

                    // Определить время dat файла.
                    var time = DateTime.Now;
                    // Falls back to arrival time when the file carries no usable time.
                    if (TryParseTime(data, out DateTime datTime))
                        time = datTime;

                    var key = new Dataset.ElmerixPdData(time, sensor, data);                    
                    // TryAdd keeps the first entry for a timestamp; a later block from the same
                    // sensor with an identical time is dropped.
                    device.TryAdd(time, key);
                }
            }
        }

        /// <summary>
        /// Выполнить полственное подключение.
        /// </summary>
        private async System.Threading.Tasks.Task TryConnect(IMqttClientOptions options)
        {
            try
            {
                // Any connect or subscribe exception is swallowed; callers can only observe the
                // outcome through IsConnected.
                await Client.ConnectAsync(options);

                if (this.TopicFilter != null)
                    await Client.SubscribeAsync(this.TopicFilter);
            }
            catch { }

        }

        /// <summary>
        /// Завершить работу.
        /// </summary>
        public async System.Threading.Tasks.Task Stop()
        {
            // The disconnect triggers the disconnected handler, which does not reconnect once stopped.
            stopped = true;
            // Client is null when Start was never called, so Stop is then a no-op apart from
            // setting the flag.
            if (Client != null)
                await Client.DisconnectAsync();            
        }

        /// <summary>
        /// Освободить ресурсы.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Exceptions from disposing the client are ignored.
                Client?.Dispose();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Клиент MQTT.
        /// </summary>
        public MQTTnet.Client.MqttClient Client { get; private set; }

        /// <summary>
        /// Соединение с сервером устанвлено.
        /// </summary>
        public Boolean IsConnected
        {
            // False before Start and after a disconnect.
            get { return Client != null && Client.IsConnected; }
        }
    }





}
