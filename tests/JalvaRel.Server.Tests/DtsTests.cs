/*
 * Exercises DTS fibre temperature units polled by MainMonitoringServer and the cable thermal
 * models the server applies. Setup writes the device, its items, one 0..20 m segment per channel
 * with XML cable settings, and serialized server variables; Trace gives each channel a fixed
 * temperature profile. Tests then read distributed_monitoring, dat_measures_online, dat_measures,
 * dat_signals or zipped CSV files. Core temperature and permissible current are compared with
 * TemperatureCalculator and PermissibleCurrentCalculation run locally on the same inputs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using AstroDts;
using CableTemperature;
using JalvaRel.Server.DB;
using MySql.Data.MySqlClient;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>ASTRO / ASTROV2 / ASTROV3 DTS units (stand-in on loopback) polled from the server's start.</summary>
    public class DtsTests
    {
        /// <summary>
        /// DeviceKey 2002 with addresses 1 and 2 points the load and shield currents at the
        /// unpolled device that the first test adds.
        /// </summary>
        static CableTemperatureSettings Cable() => new CableTemperatureSettings
        {
            AlfaG = 0.00393, Ccu = 385, Cpe = 2300, F = 50, K_sg = 1, Lymda_pe = 0.285, Plcu = 8900, Plpe = 920,
            R1 = 0.0175, R2 = 0.04, R3 = 0.045, R4 = 0.05, Rg_k = 0.0283, Sg_k = 0.0008, Se_Cu = 0.000095, GammaCu = 5.8e7,
            Lymda_Gr = 1, L = 1.5, T0 = 15, RatedCurrent = 800, DeviceKey = 2002, CurrenrAddress = 1, DeviceKeyShield = 2002, CurrenrAddressShield = 2
        };

        static string Xml(CableTemperatureSettings settings)
        {
            // XmlSerializer writes the settings into a string, which becomes the segment's
            // settings column.
            var writer = new StringWriter();
            new XmlSerializer(typeof(CableTemperatureSettings)).Serialize(writer, settings);
            return writer.ToString();
        }

        /// <summary>A DTS device (id 1, U/N 2001) with one segment 0..20 m per channel and its server variables.</summary>
        static void Setup(ServerDatabase db, string type, int port, int channels, ServerVariables variables)
        {
            db.Execute($"insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, '{type}', 'dts', 1, 1, 2001, 1)");
            db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{port}')");
            db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'dts', 'Monitoring')");
            db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1)");
            // Addresses 101 and 102 take channel 0's maximum and its distance. Addresses 108, 128
            // and 148, twenty apart, receive the permissible current of channels 0, 1 and 2, which
            // is asserted for items 3 and 5.
            db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 101, 'f'), (2, 1, 102, 'f'), (3, 1, 108, 'f'), (4, 1, 128, 'f'), (5, 1, 148, 'f')");
            db.Execute("insert into distributed_measure_object (id, s_name) values (1, 'cable')");
            // The settings XML and the variables byte array go in as parameters, so the XML text
            // needs no quoting.
            using (var connection = new MySqlConnection(db.ConnectionString))
            {
                connection.Open();
                for (int channel = 0; channel < channels; channel++)
                {
                    // The segment id is channel + 1 and its order is the channel, so segment 2
                    // below means channel 1. The 0..20 range gives 21 points at 1 m spacing.
                    var command = new MySqlCommand("insert into distributed_segment (id, id_distributed_object, id_device, device_channel, segment_start, segment_end, `order`, settings) " +
                                                   "values (@id, 1, 1, @ch, 0, 20, @ch, @s)", connection);
                    command.Parameters.AddWithValue("@id", channel + 1);
                    command.Parameters.AddWithValue("@ch", channel);
                    command.Parameters.AddWithValue("@s", Xml(Cable()));
                    command.ExecuteNonQuery();
                }
                // The server variables go into data_store as one serialized blob.
                var store = new MySqlCommand("insert into data_store (`key`, name, data) values ('PRIVILIX_SERVER_VARIABLES', 'v', @d)", connection);
                store.Parameters.AddWithValue("@d", variables.ToByteArray());
                store.ExecuteNonQuery();
            }
        }

        /// <summary>25 degrees along the fibre with a hot spot of 40 + channel at 10 m (30 points, 1 m apart).</summary>
        static double[] Trace(int channel) => Enumerable.Range(0, 30).Select(k => k == 10 ? 40.0 + channel : 25.0 + 0.1 * k).ToArray();

        [Fact]
        public void AstroReadingsGoToDistributedMonitoringWithCoreTemperatureAndPermissibleCurrent()
        {
            using (var db = new ServerDatabase())
            using (var dts = new StandInDts(0, 6))
            {
                for (int c = 0; c < 3; c++)
                {
                    dts.Temperatures[c] = Trace(c);
                    // Raw 49149 is 3 × 16383, so point 0 gives 20 log10(3 - 2) = 0 dB. Every later
                    // raw value is larger, so all 30 points are finite.
                    dts.Reflectograms[c] = Enumerable.Range(0, 30).Select(k => (ushort)(49149 + 100 * k)).ToArray();
                }
                // ReadRfm turns on the reflectogram read that distributed_monitoring_extra is
                // checked for.
                Setup(db, "ASTRO", dts.Port, 3, new ServerVariables { ReadRfm = true, DouleCheck = false });
                // Load current (U/N 2002 address 1) and shield current history (address 2) of a device that is not polled.
                db.Execute("insert into dat_device (id_device, s_type, s_name, unique_number, online) values (2, 'MODBUS TCP DEVICE', 'currents', 2002, 0)");
                db.Execute("insert into dic_group (id_group, s_name, type) values (2, 'currents', 'Monitoring')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (2, 2)");
                db.Execute("insert into dat_item (id_item, id_group, addr) values (10, 2, 1), (11, 2, 2)");
                // Two shield readings inside the last day, 100 and 120, average to the 110 A used
                // below.
                db.Execute("insert into dat_measures (id_item, savetime, value) values (11, now() - interval 2 hour, 100), (11, now() - interval 1 hour, 120)");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    // The 2000 A load current is placed online before Start so the first poll can
                    // use it.
                    db.Execute("insert into dat_measures_online (id_item, id_device, value, state) values (10, 2, 2000, 0)");
                    server.Start();

                    // Channel 0's maximum and its distance, as the handler streams them (address 100 + 1, + 2).
                    Assert.Equal(40.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 1", TimeSpan.FromSeconds(40))), 1);
                    Assert.Equal(10.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 2")), 1);
                    // There are 21 rows, one per metre of the 0..20 m segment.
                    Assert.Equal(21L, Convert.ToInt64(db.Scalar("select count(*) from distributed_monitoring where id_segment = 1")));
                    // Channel 1 at 20 m reads 25 + 0.1 × 20 = 27.
                    Assert.Equal(27.0, Convert.ToDouble(db.Scalar("select value from distributed_monitoring where id_segment = 2 and distance = 20")), 1);
                    // The reflectogram (DtsReadRfm) in dB: 20 log10(raw / 16383 - 2), up to the first point with no finite value.
                    Assert.Equal(30L, Convert.ToInt64(db.Scalar("select count(*) from distributed_monitoring_extra where id_segment = 1")));
                    Assert.Equal(0.0, Convert.ToDouble(db.Scalar("select value from distributed_monitoring_extra where id_segment = 1 and distance = 0")), 2);

                    // Permissible current of phases A, B, C (channels 0..2) after the first poll: core = surface then,
                    // shield current = mean of the last day (110 A), core current = the rated 800 A.
                    var calc = new PermissibleCurrentCalculation(1, 0, new InitialConditions(new TotalInitialParameters
                    {
                        AlfaCu = 0.00393, Ccu = 385, Cpe = 2300, F = 50, H = 60, K_sg = 1, Lymda_pe = 0.285, Plcu = 8900, Plpe = 920, R1 = 0.0175, R3 = 0.045,
                        Rg_k = 0.0283, Sg_Cu = 0.0008, GammaCu = 5.8e7, L = 1.5, Lymda_Gr = 1, R2 = 0.04, R4 = 0.05, Se_Cu = 0.000095, T0 = 15, Construction = CableConstruction.Triangle
                    }));
                    // Only the 21 points inside the 0..20 m segment count toward each phase's
                    // average temperature.
                    var averages = Enumerable.Range(0, 3).Select(c => Trace(c).Take(21).Average()).ToArray();
                    // Shield currents are the 110 A average and core currents the rated 800 A.
                    // Core and surface temperatures are both set to the averages, as at the first
                    // poll.
                    var expected = calc.Calculation(new InputData
                    {
                        IeA = 110, IeB = 110, IeC = 110, IgA = 800, IgB = 800, IgC = 800,
                        TgA = averages[0], TgB = averages[1], TgC = averages[2], TeA = averages[0], TeB = averages[1], TeC = averages[2]
                    });
                    // order by savetime limit 1 takes the first saved value, the one from the
                    // first poll.
                    Assert.Equal(expected.IgA, Convert.ToDouble(db.WaitFor("select value from dat_measures where id_item = 3 order by savetime limit 1", TimeSpan.FromSeconds(20))), 1);
                    Assert.Equal(expected.IgC, Convert.ToDouble(db.WaitFor("select value from dat_measures where id_item = 5 order by savetime limit 1", TimeSpan.FromSeconds(20))), 1);

                    // Core temperature from the load current (2000 A): the first poll seeds the model, the second gives the core.
                    var model = new TemperatureCalculator(1, new InputParameters(new TotalInitialParameters
                    {
                        AlfaCu = 0.00393, Ccu = 385, Cpe = 2300, F = 50, H = 60, K_sg = 1, Lymda_pe = 0.285, Plcu = 8900, Plpe = 920,
                        R1 = 0.0175, R3 = 0.045, Rg_k = 0.0283, Sg_Cu = 0.0008
                    }));
                    var surface = Trace(0).Take(21).ToArray();
                    // The first call only seeds the model. In the second call's result, index 10
                    // is the hot spot.
                    model.Calculate(surface, 2000);
                    var core = model.Calculate(surface, 2000)[10];
                    // The predicate waits for the hot spot's stored value to move away from the
                    // raw 40, after which it must equal the core temperature.
                    var hot = db.WaitFor("select value from distributed_monitoring where id_segment = 1 and distance = 10", TimeSpan.FromSeconds(20), v => Convert.ToDouble(v) != 40.0);
                    Assert.Equal(Math.Round(core, 1), Convert.ToDouble(hot), 1);
                    Assert.True(core > 40.0);
                }
            }
        }

        [Fact]
        public void AstroReadsASegmentWithEmptyCableSettings()
        {
            using (var db = new ServerDatabase())
            using (var dts = new StandInDts(0, 1))
            {
                dts.Temperatures[0] = Trace(0);
                Setup(db, "ASTRO", dts.Port, 1, new ServerVariables { DouleCheck = false });
                // An empty settings string must not stop the segment's temperatures from being
                // stored.
                db.Execute("update distributed_segment set settings = ''");
                // Attribute 19 gives the unit a handler of its own: the server keeps one per type and protocol for the process.
                db.Execute("insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 19, 'MODBUS TCP')");
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Waits for all 21 points, not just the first row written.
                    Assert.Equal(21L, Convert.ToInt64(db.WaitFor("select count(*) from distributed_monitoring where id_segment = 1", TimeSpan.FromSeconds(40), v => Convert.ToInt64(v) == 21)));
                    Assert.Equal(40.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 1", TimeSpan.FromSeconds(20))), 1);
                }
            }
        }

        [Fact]
        public void CoreTemperatureSettlesAboveTheSurfaceByTheInsulationResistanceTimesTheLoss()
        {
            var model = new TemperatureCalculator(1, new InputParameters(new TotalInitialParameters
            {
                AlfaCu = 0.00393, Ccu = 385, Cpe = 2300, F = 50, H = 60, K_sg = 1, Lymda_pe = 0.285, Plcu = 8900, Plpe = 920,
                R1 = 0.0175, R3 = 0.045, Rg_k = 0.0283, Sg_Cu = 0.0008
            }));
            double[] core = null;
            // A thousand steps at one point of 30 °C and 1000 A bring the model to its steady
            // state.
            for (int i = 0; i < 1000; i++)
                core = model.Calculate(new[] { 30.0 }, 1000);
            // Steady state at 1000 A: core = 30 + ln(R3 / R1) / (2 pi lambda) * I^2 R (1 + alpha (core - 20)),
            // R the AC resistance per metre with the skin effect x^4 / (192 + 0.8 x^4), x^4 = (8 pi f 1e-7 / R20)^2.
            var x4 = Math.Pow(8 * Math.PI * 50 * 1e-7 / 0.0283e-3, 2);
            // k is the thermal resistance ln(R3/R1)/(2 pi lambda) times the AC resistance per
            // metre at 20 °C (0.0283e-3 with the skin factor) times I² = 1e6.
            var k = Math.Log(0.045 / 0.0175) / (2 * Math.PI * 0.285) * 0.0283e-3 * (1 + x4 / (192 + 0.8 * x4)) * 1000 * 1000;
            // Solving core = 30 + k (1 + alpha (core - 20)) for core gives (30 + k (1 - 20 alpha))
            // / (1 - k alpha), which is checked to three decimals.
            Assert.Equal((30 + k * (1 - 20 * 0.00393)) / (1 - k * 0.00393), core[0], 3);
        }

        [Fact]
        public void AstroV2IsReadOnlyWhenItsStateIsReadyAndKeepsTheReflectogramAsABlock()
        {
            using (var db = new ServerDatabase())
            using (var dts = new StandInDts(0, 2) { State = 2 })
            {
                dts.Temperatures[0] = Trace(0);
                dts.Reflectograms[0] = Enumerable.Range(0, 30).Select(k => (ushort)(1000 + k)).ToArray();
                Setup(db, "ASTROV2", dts.Port, 1, new ServerVariables { DouleCheck = false });
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Faulted (holding 3 = 2): nothing is read.
                    Thread.Sleep(7000);
                    Assert.Equal(0L, Convert.ToInt64(db.Scalar("select count(*) from distributed_monitoring")));

                    dts.State = 1;
                    // Waits until all 21 points of the segment are in, not just the first.
                    Assert.Equal(21L, Convert.ToInt64(db.WaitFor("select count(*) from distributed_monitoring where id_segment = 1", TimeSpan.FromSeconds(20), v => Convert.ToInt64(v) == 21)));
                    Assert.Equal(40.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 1", TimeSpan.FromSeconds(20))), 1);
                    // The reflectogram arrives as a dat_signals row of device 1.
                    var block = (byte[])db.WaitFor("select value from dat_signals where id_device = 1", TimeSpan.FromSeconds(20));
                    Assert.NotNull(block);
                }
            }
        }

        [Fact]
        public void AstroV3SavesTheTracesAsZippedCsvFiles()
        {
            // Each run gets a fresh temporary directory, which is removed in finally.
            var path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dts-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (var db = new ServerDatabase())
                using (var dts = new StandInDts(0, 1))
                {
                    dts.Temperatures[0] = Trace(0);
                    Setup(db, "ASTROV3", dts.Port, 1, new ServerVariables { DouleCheck = false, SaveTemperatureInfoPath = path });
                    using (var server = new MainMonitoringServer(db.ConnectionString))
                    {
                        server.Start();
                        Assert.NotNull(db.WaitFor("select value from distributed_monitoring where id_segment = 1 and distance = 10", TimeSpan.FromSeconds(40)));
                        var watch = Stopwatch.StartNew();
                        // Waits for the folder named after unique number 2001 and a zip inside it,
                        // failing after 20 s. The extra 500 ms gives the archive time to be
                        // complete before it is opened.
                        while (!Directory.Exists(Path.Combine(path, "2001")) || Directory.GetFiles(Path.Combine(path, "2001"), "D-2001-*.zip").Length == 0)
                        {
                            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
                            Thread.Sleep(250);
                        }
                        Thread.Sleep(500);
                        using (var zip = System.IO.Compression.ZipFile.OpenRead(Directory.GetFiles(Path.Combine(path, "2001"), "D-2001-*.zip").First()))
                        {
                            // Channel 0's temperature trace is the single entry whose name starts
                            // with T-2001-0-.
                            var entry = zip.Entries.Single(e => e.Name.StartsWith("T-2001-0-"));
                            var lines = new StreamReader(entry.Open()).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            Assert.Equal(21, lines.Length);
                            Assert.Equal("10;40", lines[10].Trim());
                        }
                    }
                }
            }
            finally
            {
                Directory.Delete(path, true);
            }
        }
    }
}
