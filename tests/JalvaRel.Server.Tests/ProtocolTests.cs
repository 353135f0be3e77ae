/*
 * Checks the protocol handlers of the monitoring server end to end. Each test fills a simulated
 * device or server with known values and writes the matching device, group and item rows with
 * AddDevice and AddGroup. It then runs the server until one chosen item appears and, after
 * disposal, compares the stored online values, times, signal blocks and fault state.
 * DeviceErrorService is read statically, outside any server instance. The last test points two
 * devices at a port with nothing listening and expects both to be faulted with no measures stored.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DalnorioServer;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Server.DB;
using ModbusDevice;
using MySql.Data.MySqlClient;
using IEC61850.Common;
using IEC61850.StandIn;
using VegaServer;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// One online device of the type with its attributes ("(1, id_attribute, value)") and its items (id_item = address)
        /// in a group of the type. Handlers keep devices by id for the life of the process: each test takes other ids.
        /// </summary>
        static void AddDevice(ServerDatabase db, int id, string type, string attributes, string groupType, params int[] addresses)
        {
            db.Execute($"insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values ({id}, '{type}', 'd', 1, 1, {1000 + id}, 1)");
            // Every "(1," in the attribute list becomes the device id: for id 11, "(1, 3, 'port')"
            // turns into "(11, 3, 'port')". Each tuple must therefore start with exactly "(1,".
            db.Execute("insert into dat_device_attribute (id_device, id_attribute, s_value) values " + attributes.Replace("(1,", $"({id},"));
            // The group id is the device id, so AddDevice gives one group per device; further
            // groups come from AddGroup with a new id.
            AddGroup(db, id, id, groupType, addresses);
        }

        static void AddGroup(ServerDatabase db, int device, int group, string groupType, params int[] addresses)
        {
            db.Execute($"insert into dic_group (id_group, s_name, type) values ({group}, 'g', '{groupType}')");
            db.Execute($"insert into dat_device_group (id_device, id_group) values ({device}, {group})");
            // Each address is also the item id, with scale 1 and offset 0, so the stored value
            // equals the raw one.
            foreach (var a in addresses)
                db.Execute($"insert into dat_item (id_item, id_group, addr, s_datatype, scale_A, scale_B) values ({a}, {group}, {a}, 'u_i16', 1, 0)");
        }

        [Fact]
        public void Tga7AnalyserMeasuresReachTheDatabase()
        {
            using (var db = new ServerDatabase())
            using (var analyser = new StandInDevice(0, true, 1))
            {
                var regs = analyser.DataStore.HoldingRegisters;
                regs[1] = 3; regs[2] = 0; regs[3] = 1;
                // Five minutes in the past, in Unix seconds. The savetime assertion below expects
                // the measurement to keep this device time rather than the poll time.
                var time = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
                // The high 16 bits go to register 101 and the low 16 bits to 102; the ushort cast
                // keeps only the low 16 bits of each shifted value.
                regs[101] = (ushort)(time >> 16); regs[102] = (ushort)time;
                // Registers 103..110 get 10, 20, ..., 80 and registers 111..115 get 215..219. The
                // assertions expect item 1 as 10, item 7 as 70 and item 10 as 80, and items 101
                // and 203 as 21.5 and 21.7, tenths of 215 and 217.
                for (int i = 0; i < 8; i++) regs[103 + i] = (ushort)(10 * (i + 1));
                for (int i = 0; i < 5; i++) regs[111 + i] = (ushort)(215 + i);
                // The stored measurements in a Current group (at their own times), the alarm code in a Monitoring group.
                AddDevice(db, 11, "TGA-7", $"(1, 2, '127.0.0.1'), (1, 3, '{analyser.Port}')", "Current", 1, 7, 10, 101, 203);
                // Item 1001 sits in a second group of the same device, and the test expects it to
                // carry 3, the value written to register 1.
                AddGroup(db, 11, 12, "Monitoring", 1001);
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Item 101 is waited for, then the half-second pause lets the other items land
                    // before the server is disposed and they are read.
                    Assert.NotNull(db.WaitFor("select value from dat_measures_online where id_item = 101", TimeSpan.FromSeconds(40)));
                    Thread.Sleep(500);
                }
                Assert.Equal(10.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 1")), 3);
                Assert.Equal(70.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 7")), 3);
                Assert.Equal(80.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 10")), 3);
                Assert.Equal(21.5, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 101")), 3);
                Assert.Equal(21.7, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 203")), 3);
                Assert.Equal(3.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 1001")), 3);
                // Both sides are compared in local time, because the device time is converted with
                // LocalDateTime.
                Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime, Convert.ToDateTime(db.Scalar("select savetime from dat_measures where id_item = 1")));
                // A successful read must not leave the device faulted.
                Assert.False(DeviceErrorService.IsFaulted(11));
            }
        }

        [Fact]
        public void VegaServerUplinkReachesTheDatabase()
        {
            using (var db = new ServerDatabase())
            using (var vega = new StandInVegaServer(0, "privilix", "secret"))
            {
                var time = DateTime.Now.AddMinutes(-10);
                // The uplink is ten minutes old and carries the identifier that attribute 21 names
                // below. The test expects the -70 as item 5000 and the three bytes as a type 2
                // signal.
                vega.AddUplink("00112233", "AABBCCDD", time, 2, -70, new byte[] { 1, 2, 3 });
                using (var connection = new MySqlConnection(db.ConnectionString))
                {
                    connection.Open();
                    var command = new MySqlCommand("insert into data_store (`key`, name, data) values ('PRIVILIX_SERVER_VARIABLES', 'settings', @data)", connection);
                    // The server settings go in as a serialized ServerVariables blob whose
                    // credentials match those the VEGA server object was built with. Passing it as
                    // a parameter stores the bytes unchanged.
                    command.Parameters.AddWithValue("@data", new ServerVariables { AuthUser = "privilix", AuthPass = "secret" }.ToByteArray());
                    command.ExecuteNonQuery();
                }
                AddDevice(db, 21, "VEGA-Server", $"(1, 2, '127.0.0.1'), (1, 3, '{vega.Port}'), (1, 21, '00112233')", "Current", 5000);
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    Assert.NotNull(db.WaitFor("select value from dat_measures_online where id_item = 5000", TimeSpan.FromSeconds(40)));
                    Thread.Sleep(500);
                }
                Assert.Equal(-70.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 5000")), 3);
                // BitConverter.ToString gives "01-02-03", and removing the dashes leaves "010203".
                Assert.Equal("010203", BitConverter.ToString((byte[])db.Scalar("select value from dat_signals where id_device = 21 and type = 2")).Replace("-", ""));
                Assert.False(DeviceErrorService.IsFaulted(21));
            }
        }

        [Fact]
        public void DalnorioServerDatasetReachesTheDatabase()
        {
            using (var db = new ServerDatabase())
            using (var dalnorio = new StandInServer())
            {
                dalnorio.Start();
                // Humidity is NaN, and the assertions expect no online row for its item 1001 while
                // the other header fields are stored.
                var header = new TransportMatrixHeader { Channel = 1, Q02 = 12.5f, ExternalTemperature = 21.3f, ExternalHumidity = float.NaN, CurrentDatasetCount = 7 };
                // The serialized header is followed by one zero byte, and the whole array must
                // come back unchanged as the type 0 signal.
                var dataset = header.Serialize().Concat(new byte[] { 0 }).ToArray();
                dalnorio.Add("M-17", DateTime.Now.AddMinutes(-10), dataset);
                // Attribute 21 carries the same dataset name, "M-17", that the server object was
                // given.
                AddDevice(db, 31, "DALNORIO", $"(1, 2, '127.0.0.1'), (1, 3, '{dalnorio.Port}'), (1, 21, 'M-17')", "Current", 51, 1000, 1001, 1002);
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    Assert.NotNull(db.WaitFor("select value from dat_measures_online where id_item = 51", TimeSpan.FromSeconds(40)));
                    Thread.Sleep(500);
                }
                // Channel 1 of well-typed values: Q02 at 1 + 50; the external sensors and the dataset counter at 1000-1002.
                Assert.Equal(12.5, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 51")), 3);
                // Precision 3 absorbs the float-to-double widening of 21.3f.
                Assert.Equal(21.3, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 1000")), 3);
                Assert.Null(db.Scalar("select value from dat_measures_online where id_item = 1001"));
                Assert.Equal(7.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 1002")), 3);
                Assert.Equal(dataset, (byte[])db.Scalar("select value from dat_signals where id_device = 31 and type = 0"));
                Assert.False(DeviceErrorService.IsFaulted(31));
            }
        }

        [Fact]
        public void Iec61850ValuesReachTheDatabase()
        {
            using (var db = new ServerDatabase())
            using (var ied = new IedStandInServer())
            {
                var time = DateTimeOffset.Now.AddMinutes(-3);
                // Each data attribute gets a value, a time in Unix milliseconds and a quality:
                // TotW and Pos are good, Hz is questionable.
                ied.Set(FunctionalConstraint.MX, "LD0/MMXU1.TotW.mag.f", MmsType.FLOAT, "12.5");
                ied.Set(FunctionalConstraint.MX, "LD0/MMXU1.TotW.t", MmsType.UTC_TIME, time.ToUnixTimeMilliseconds().ToString());
                ied.Set(FunctionalConstraint.MX, "LD0/MMXU1.TotW.q", MmsType.BIT_STRING, "GOOD");
                ied.Set(FunctionalConstraint.ST, "LD0/XCBR1.Pos.stVal", MmsType.INTEGER, "2");
                ied.Set(FunctionalConstraint.ST, "LD0/XCBR1.Pos.t", MmsType.UTC_TIME, time.ToUnixTimeMilliseconds().ToString());
                // A value of questionable quality is skipped.
                ied.Set(FunctionalConstraint.MX, "LD0/MMXU1.Hz.mag.f", MmsType.FLOAT, "50");
                ied.Set(FunctionalConstraint.MX, "LD0/MMXU1.Hz.t", MmsType.UTC_TIME, time.ToUnixTimeMilliseconds().ToString());
                ied.Set(FunctionalConstraint.MX, "LD0/MMXU1.Hz.q", MmsType.BIT_STRING, "QUESTIONABLE");
                AddDevice(db, 41, "IED", $"(1, 2, '127.0.0.1'), (1, 3, '{ied.Port}'), (1, 19, 'IEC 61850 MMS Client')", "Monitoring", 1, 2, 3, 4, 5);
                // 4: the dollar form with its functional constraint; 5: a path whose time stamp sits beside its parent.
                db.Execute("update dat_item set sclpath = elt(addr, 'LD0$MMXU1$TotW', 'LD0/XCBR1.Pos', 'LD0/MMXU1.Hz', 'LD0$MMXU1$MX$TotW', 'LD0/MMXU1.TotW.mag')");
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Item 2 is waited for, and the pause gives the other items time to be stored
                    // before disposal.
                    Assert.NotNull(db.WaitFor("select value from dat_measures_online where id_item = 2", TimeSpan.FromSeconds(40)));
                    Thread.Sleep(500);
                }
                Assert.Equal(12.5, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 1")), 3);
                Assert.Equal(2.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 2")), 3);
                Assert.Null(db.Scalar("select value from dat_measures_online where id_item = 3"));
                Assert.Equal(12.5, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 4")), 3);
                Assert.Equal(12.5, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 5")), 3);
                // Compared as text to the second, so the milliseconds in the set time play no
                // part.
                Assert.Equal(time.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    Convert.ToDateTime(db.Scalar("select savetime from dat_measures where id_item = 1")).ToString("yyyy-MM-dd HH:mm:ss"));
                Assert.False(DeviceErrorService.IsFaulted(41));
            }
        }

        [Fact]
        public void UnreachableStandInsTakeTheDisconnectPath()
        {
            // The listener is started and stopped only to obtain a loopback port with nothing
            // listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var db = new ServerDatabase())
            {
                AddDevice(db, 71, "TGA-7", $"(1, 2, '127.0.0.1'), (1, 3, '{closedPort}')", "Monitoring", 1);
                AddDevice(db, 72, "IED", $"(1, 2, '127.0.0.1'), (1, 3, '{closedPort}'), (1, 19, 'IEC 61850 MMS Client')", "Monitoring", 2);
                // Item 2 gets a path as in the IEC test, so this device is configured like a
                // reachable one.
                db.Execute("update dat_item set sclpath = 'LD0$MMXU1$TotW' where id_item = 2");
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    var watch = Stopwatch.StartNew();
                    // Polls every 250 ms until both ids are faulted or 40 seconds pass; the
                    // assertions below then show which one did not fault.
                    while (!(DeviceErrorService.IsFaulted(71) && DeviceErrorService.IsFaulted(72)) && watch.Elapsed < TimeSpan.FromSeconds(40))
                        Thread.Sleep(250);
                }
                Assert.True(DeviceErrorService.IsFaulted(71));
                Assert.True(DeviceErrorService.IsFaulted(72));
                // Neither unreachable device may leave any online measure.
                Assert.Equal(0L, Convert.ToInt64(db.Scalar("select count(*) from dat_measures_online")));
            }
        }
    }
}
