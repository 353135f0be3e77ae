/*
 * Checks the server's MQTT-based RENVITOR handlers in three ways. The VM100 test runs the data
 * reader with its own broker and checks datasets captured before and after the server starts. The
 * CB100 test publishes device data from a GLBMQTTServer broker and checks the online values and
 * the reference record in data_store. The DAT MQTT tests publish DAT file frames for a sensor and
 * check which of them become stored datasets that decode. Each test instance gets its own
 * temporary directory for the reader's files, removed in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using MQTTnet;
using MQTTnet.Server;
using RENVITOR.Data.Dataset;
using RENVITOR.DataReader;
using RENVITOR.DataReader.MQTT;
using TORROZO.Conversion;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>
    /// RENVITOR-VM100/CB100 read over MQTT from the RENVITOR data reader's broker (022, on loopback), and RENVITOR-DATMQTT
    /// sensors' DAT files from an MQTT broker (the stand-in's), from the server's start.
    /// </summary>
    public class RenvitorMqttTests : IDisposable
    {
        /// <summary>
        /// A fresh name per instance keeps one test's reader files apart from another's.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "srv-rdr-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Errors during removal are ignored, so cleanup does not fail a test.
            try { Directory.Delete(dir, true); } catch { }
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and released so a broker
            // can bind it later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls the query every 250 ms for up to 40 seconds and returns the first value that is
        /// neither null nor DBNull and passes done, or null on timeout. retry runs after each miss,
        /// which lets a caller republish a message until the server has taken it.
        /// </summary>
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
            // Item ids follow the order of the addresses: addresses 1, 101, 4 make items 1, 2 and
            // 3 at those addresses, all of type 'f'.
            db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values " +
                       string.Join(", ", addresses.Select((a, i) => $"({i + 1}, 1, {a}, 'f')")));
        }

        /// <summary>Moves the reader's next slot into the past, so its timer captures the device (plug-in stand-in) now.</summary>
        DateTime Capture(DeviceDataReader reader, string id)
        {
            var now = DateTime.Now;
            // The slot is the current whole second minus one. At 12:00:07.640 it is 12:00:06.000,
            // already past, and its ticks name the file the reader writes.
            var slot = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Local).AddSeconds(-1);
            reader.SaveTimeCounter.NextSaveTime = slot;
            var watch = Stopwatch.StartNew();
            // Waits up to 10 seconds for that file in the device's folder; the assertion after it
            // fails the test if the file never appears.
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
            // The reader hosts the broker itself on the free port, and the server's device points
            // at that port below.
            settings.Mqtt.IsServerEnabled = true;
            var device = new RENVITOR.DataReader.DeviceInfo { Id = id, ProviderTypeName = "RenvitorDevice.WaveformProvider", ConverterTypeName = "RenvitorDevice.WaveformConverter" };
            // Two channels with amplitude 2. The assertions expect channel n to carry a sine of
            // amplitude 2 * n, so RMS values of 2/√2 ≈ 1.41 and 4/√2 ≈ 2.83.
            foreach (var kv in new[] { ("ClockRate", "2048"), ("ChannelCount", "2"), ("WaveformLength", "2048"), ("amplitude", "2") })
                device.Settings.Add(new KVPair { Key = kv.Item1, Value = kv.Item2 });
            settings.Devices.Add(device);

            using (var db = new ServerDatabase())
            using (var reader = new DeviceDataReader())
            {
                reader.Start(settings, dir);
                // Captured before the device rows and the server exist.
                var stored = Capture(reader, id);
                // Addresses 1, 101 and 4 become items 1, 2 and 3.
                Setup(db, "RENVITOR-VM100", "Monitoring", port, id, 1, 101, 4);
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // The dataset stored before the start comes on the range request (/dev/dat/req): a-rms of the
                    // 2 * channel-number sine waves, and the dataset itself as a block at its time.
                    Assert.Equal(2 / Math.Sqrt(2), Convert.ToDouble(WaitFor(db, "select value from dat_measures where id_item = 1")), 2);
                    Assert.Equal(4 / Math.Sqrt(2), Convert.ToDouble(WaitFor(db, "select value from dat_measures_online where id_item = 2")), 2);
                    Assert.NotNull(WaitFor(db, "select value from dat_measures_online where id_item = 3"));
                    // The earliest dataset start time must equal the slot captured before the
                    // start.
                    Assert.Equal(stored, Convert.ToDateTime(WaitFor(db, "select min(starttime) from dat_signals where id_device = 1")));

                    // A new capture is published on /dev/dat and received as it comes.
                    Thread.Sleep(1000);
                    var published = Capture(reader, id);
                    // Satisfied only when the latest start time equals the new slot.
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
                // The broker is running before the server is started.
                broker.Start().Wait();
                Setup(db, "RENVITOR-CB100", "Monitoring", port, id, 1, 52);
                // Channel 0 holds a scalar 12.5 and a three-value array, and channel 1 a scalar
                // 3.25; items 1 and 2 are expected to show the two scalars.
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

                    // The key is built from the device's unique number 3001, which Setup writes.
                    var reference = DeviceData.Parse((byte[])WaitFor(db, $"select data from data_store where `key` = '{JalvaRel.Data.PrivilixConstants.DataStore.RenvitorMqttReferenceFile(3001)}'"));
                    // Three floats of four bytes each give 12 bytes for the stored reference
                    // array.
                    Assert.Equal(3 * 4, reference.Channels[0].Parameters["cb-oc-crw"].Data.Length);
                }
            }
        }

        /// <summary>
        /// K1 in the topic matches attribute 18 of the DAT MQTT device.
        /// </summary>
        const string DatTopic = "$app/K1/2/data";

        /// <summary>A DAT file of one channel with pulses, one per 9 degrees, at the time.</summary>
        static byte[] Dat(DateTime time, int pulses)
        {
            var device = new PdChannelCollection<IComplexPulse> { Period = 0.02 };
            var channel = new PdChannel<IComplexPulse>(0, device) { IsEnabled = true, MeasureLength = 1 };
            for (int i = 0; i < pulses; i++)
                channel.Add(new ComplexPulse(channel, i * 9 % 360, -70 + i, i * 25) { FilterState = FilterState.IS_VALID });
            device.Add(0, channel);
            // The matrix is built after the channel has been added to the collection.
            device.Matrix = new MatrixCollection(device);
            return DatFileConverter.ConvertPRPD(device, channel, new UserCodeICU(), new LogicalNode(), time, null);
        }

        /// <summary>A data frame of the sensor: its id (hex, most significant first) sent least significant first, then the files.</summary>
        static byte[] Frame(string sensor, params byte[][] files)
        {
            // Takes hex pairs from the end of the string: "0011223344556677" gives the bytes 77,
            // 66, 55, 44, 33, 22, 11, 00. The string needs 16 hex digits for all eight substrings
            // to exist.
            var id = Enumerable.Range(0, 8).Select(i => Convert.ToByte(sensor.Substring(14 - 2 * i, 2), 16));
            return id.Concat(files.SelectMany(f => f)).ToArray();
        }

        /// <summary>The server on a RENVITOR-DATMQTT device (id 1) for sensor 0011223344556677 of application K1 on a stand-in broker.</summary>
        static void WithDatMqttDevice(Action<ServerDatabase, Action<byte[]>> run)
        {
            var port = FreePort();
            using (var db = new ServerDatabase())
            using (var broker = new MqttFactory().CreateMqttServer())
            {
                // An MQTTnet broker bound to loopback on the free port.
                broker.StartAsync(new MqttServerOptionsBuilder().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build()).Wait();
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, 'RENVITOR-DATMQTT', 'dat', 1, 1, 4001, 1)");
                // No group or items are written; the tests check only dataset rows in dat_signals.
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{port}'), (1, 18, 'K1'), (1, 21, '0011223344556677')");
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Each publish is waited on, so the message has been handed to the broker
                    // before run continues.
                    run(db, frame => broker.PublishAsync(new MqttApplicationMessage { Topic = DatTopic, Payload = frame }).Wait());
                }
            }
        }

        /// <summary>
        /// Counts the dataset rows of device 1, of any type.
        /// </summary>
        static long Datasets(ServerDatabase db) => Convert.ToInt64(db.Scalar("select count(*) from dat_signals where id_device = 1"));

        [Fact]
        public void DatMqttFilesOfTheRegisteredSensorBecomeDatasetsThatDecode()
        {
            var t1 = new DateTime(2026, 1, 2, 3, 4, 5);
            var t2 = t1.AddMinutes(5);
            var first = Dat(t1, 40);
            var second = Dat(t2, 25);
            WithDatMqttDevice((db, publish) =>
            {
                // Published until the sensor is registered, at the device's first read.
                Assert.True(ServerDatabase.WaitUntil(() => { publish(Frame("0011223344556677", first)); return Datasets(db) > 0; }));
                // Another sensor's file on the same topic is left alone.
                publish(Frame("0011223344556688", Dat(t1.AddMinutes(1), 10)));
                publish(Frame("0011223344556677", second));
                // Waits until the second file's row arrives. The pause after it lets a row from
                // the other sensor show up, if one were stored, before the exact count.
                Assert.NotNull(db.WaitFor("select count(*) from dat_signals where id_device = 1", TimeSpan.FromSeconds(40), v => Convert.ToInt64(v) > 1));
                Thread.Sleep(1500);

                Assert.Equal(2, Datasets(db));
                // One query suffix per file, matching the type 0 row whose savetime is the file's
                // time formatted to the second.
                var where = new[] { t1, t2 }.Select(t => $" from dat_signals where id_device = 1 and type = 0 and savetime = '{t:yyyy-MM-dd HH:mm:ss}'");
                // The archived column, read as greater than zero, is passed to F73Block as its
                // flag; GetData must return each file byte for byte.
                var blocks = where.Select(w => new F73Block((byte[])db.Scalar("select value" + w), 0, Convert.ToInt32(db.Scalar("select archived" + w)) > 0)).ToList();
                Assert.Equal(first, blocks[0].GetData());
                Assert.Equal(second, blocks[1].GetData());
                // Decoded as the signal browser does, through the RENVITOR-DATMQTT handler: the files' pulses.
                Assert.Equal(new[] { 40, 25 }, blocks.Select(b => DefaultHandlers.Items.GetSignalsNoError("RENVITOR-DATMQTT", new IDataBlock[] { b }).Matrix.Sum(m => m.Items.Sum(i => i.Count))));
            });
        }

        [Fact]
        public void DatMqttUnreadableFileIsNotStoredAndTheNextIs()
        {
            var time = new DateTime(2026, 1, 2, 3, 4, 5);
            var good = Dat(time, 40);
            // The first 20000 bytes of a file stamped one minute earlier.
            var cut = Dat(time.AddMinutes(-1), 40).Take(20000).ToArray();
            WithDatMqttDevice((db, publish) =>
            {
                // Each attempt publishes the cut file and then the good one. The expected single
                // row, at the good file's time, shows the cut file is not stored and does not stop
                // the next.
                Assert.True(ServerDatabase.WaitUntil(() => { publish(Frame("0011223344556677", cut)); publish(Frame("0011223344556677", good)); return Datasets(db) > 0; }));
                // The pause gives any further row time to appear before the exact count.
                Thread.Sleep(1500);
                Assert.Equal(1, Datasets(db));
                Assert.Equal(time, Convert.ToDateTime(db.Scalar("select savetime from dat_signals where id_device = 1")));
            });
        }
    }
}
