using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalvaRel.Server.DB;
using MQTTnet;
using RENVITOR.Data.Dataset;
using RENVITOR.DataReader;
using RENVITOR.DataReader.MQTT;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>RENVITOR-VM100/CB100 read over MQTT from the RENVITOR data reader's broker (022, on loopback) from the server's start.</summary>
    public class RenvitorMqttTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "srv-rdr-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static object WaitFor(ServerDatabase db, string sql, Func<object, bool> done = null, Action retry = null)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(40))
            {
                var value = db.Scalar(sql);
                if (value != null && value != DBNull.Value && (done == null || done(value)))
                    return value;
                retry?.Invoke();
                Thread.Sleep(250);
            }
            return null;
        }

        /// <summary>An online device of the type (id 1, U/N 3001) on the broker at port, and its signals at the addresses.</summary>
        static void Setup(ServerDatabase db, string type, string groupType, int port, string id, params int[] addresses)
        {
            db.Execute($"insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, '{type}', 'renvitor', 1, 1, 3001, 1)");
            db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{port}'), (1, 21, '{id}')");
            db.Execute($"insert into dic_group (id_group, s_name, type) values (1, 'renvitor', '{groupType}')");
            db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1)");
            db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values " +
                       string.Join(", ", addresses.Select((a, i) => $"({i + 1}, 1, {a}, 'f')")));
        }

        /// <summary>Moves the reader's next slot into the past, so its timer captures the device (plug-in stand-in) now.</summary>
        DateTime Capture(DeviceDataReader reader, string id)
        {
            var now = DateTime.Now;
            var slot = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Local).AddSeconds(-1);
            reader.SaveTimeCounter.NextSaveTime = slot;
            var watch = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(dir, id, slot.Ticks + ".gdsd")) && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            Assert.True(File.Exists(Path.Combine(dir, id, slot.Ticks + ".gdsd")));
            return slot;
        }

        [Fact]
        public void Vm100DatasetsStoredBeforeAndPublishedAfterTheStartAreRequestedAndSaved()
        {
            const string id = "vm100-1";
            var port = FreePort();
            var settings = new DeviceDataReaderSettings();
            settings.GeneralSettings.PollingInterval = 1440;
            settings.Mqtt.ServerAddress = "127.0.0.1";
            settings.Mqtt.ServerPort = port;
            settings.Mqtt.IsServerEnabled = true;
            var device = new RENVITOR.DataReader.DeviceInfo { Id = id, ProviderTypeName = "RenvitorDevice.WaveformProvider", ConverterTypeName = "RenvitorDevice.WaveformConverter" };
            foreach (var kv in new[] { ("ClockRate", "2048"), ("ChannelCount", "2"), ("WaveformLength", "2048"), ("amplitude", "2") })
                device.Settings.Add(new KVPair { Key = kv.Item1, Value = kv.Item2 });
            settings.Devices.Add(device);

            using (var db = new ServerDatabase())
            using (var reader = new DeviceDataReader())
            {
                reader.Start(settings, dir);
                var stored = Capture(reader, id);
                Setup(db, "RENVITOR-VM100", "Monitoring", port, id, 1, 101, 4);
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // The dataset stored before the start comes on the range request (/dev/dat/req): a-rms of the
                    // 2 * channel-number sine waves, and the dataset itself as a block at its time.
                    Assert.Equal(2 / Math.Sqrt(2), Convert.ToDouble(WaitFor(db, "select value from dat_measures where id_item = 1")), 2);
                    Assert.Equal(4 / Math.Sqrt(2), Convert.ToDouble(WaitFor(db, "select value from dat_measures_online where id_item = 2")), 2);
                    Assert.NotNull(WaitFor(db, "select value from dat_measures_online where id_item = 3"));
                    Assert.Equal(stored, Convert.ToDateTime(WaitFor(db, "select min(starttime) from dat_signals where id_device = 1")));

                    // A new capture is published on /dev/dat and received as it comes.
                    Thread.Sleep(1000);
                    var published = Capture(reader, id);
                    Assert.NotNull(WaitFor(db, "select max(starttime) from dat_signals where id_device = 1", v => Convert.ToDateTime(v) == published));
                }
            }
        }

        [Fact]
        public void Cb100KeepsReferenceWaveformsInTheDataStoreAndOutOfTheDatasetBlock()
        {
            const string id = "cb100-1";
            var port = FreePort();
            using (var db = new ServerDatabase())
            using (var broker = new GLBMQTTServer("127.0.0.1", port))
            {
                broker.Start().Wait();
                Setup(db, "RENVITOR-CB100", "Monitoring", port, id, 1, 52);
                var data = new DeviceData();
                data.GetOrCreate(0).AddFloat("cb-oc-t", 12.5f);
                data.GetOrCreate(0).AddFloatArray("cb-oc-crw", new[] { 1f, 2f, 3f });
                data.GetOrCreate(1).AddFloat("cb-oc-c", 3.25f);
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Published by the broker until the server's client, subscribed to /dev/dat, has it.
                    Assert.Equal(12.5, Convert.ToDouble(WaitFor(db, "select value from dat_measures_online where id_item = 1", retry: () =>
                        broker.Server.PublishAsync(new MqttApplicationMessage { Topic = GLBMQTTTopic.DeviceData, Payload = MQTTJsonPayload.Create(id, data) }).Wait())), 3);
                    Assert.Equal(3.25, Convert.ToDouble(WaitFor(db, "select value from dat_measures_online where id_item = 2")), 3);

                    var reference = DeviceData.Parse((byte[])WaitFor(db, $"select data from data_store where `key` = '{JalvaRel.Data.PrivilixConstants.DataStore.RenvitorMqttReferenceFile(3001)}'"));
                    Assert.Equal(3 * 4, reference.Channels[0].Parameters["cb-oc-crw"].Data.Length);
                }
            }
        }
    }
}
