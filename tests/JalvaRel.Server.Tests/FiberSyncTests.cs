using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR.Config;
using JalvaRel.Server.DB;
using JalvaRel.Server.FiberSync;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class FiberSyncTests
    {
        /// <summary>A GIS-DM on fibre line 5 with fibre sync (SyncType bit 3), set up as a master of a line of one.</summary>
        static StandInDevice FibreDevice(byte unit, string slaves, int syncType = 8)
        {
            var setup = new stSetup
            {
                SetupInfo = new stSetupInfo { FiberOpticCountDev = 1, ClientServer = new byte[] { 1, 0, 0, 0 } },
                PDSetupInfo = new stPDSetupInfo { SyncType = syncType, FiberNetID = 5 }
            };
            setup.CalculateCrc();
            var config = setup.Serialize();
            var device = new StandInDevice(0, false, unit, "GIS-DM");
            device.Resources[Tuple.Create((ushort)1, (ushort)0, (ushort)0)] = config;
            // Registers from 32000: a configuration is there (1), its size in the third.
            device.DataStore.HoldingRegisters[32001] = 1;
            device.DataStore.HoldingRegisters[32003] = (ushort)config.Length;
            device.Texts["SLAVES"] = slaves;
            return device;
        }

        static stSetup Written(StandInDevice device)
        {
            var watch = Stopwatch.StartNew();
            byte[] data;
            while (!device.Resources.TryGetValue(Tuple.Create((ushort)2, (ushort)0, (ushort)0), out data) && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
            Assert.NotNull(data);
            return data.Deserialize<stSetup>();
        }

        [Fact]
        public void StartResyncsFibreLineToOneMasterAndItsSlave()
        {
            using (var db = new ServerDatabase())
            using (var first = FibreDevice(1, "SLAVES 1;"))
            using (var second = FibreDevice(2, "SLAVES 1;"))
            using (var third = FibreDevice(3, "SLAVES 1;", 0))
            {
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values " +
                           "(1, 'GIS-DM', 'first', 1, 60, 1001, 1), (2, 'GIS-DM', 'second', 2, 60, 1002, 1), " +
                           "(3, 'GIS-DM', 'third', 3, 60, 1003, 1)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{first.Port}'), " +
                           $"(1, 19, 'MODBUS TCP'), (2, 2, '127.0.0.1'), (2, 3, '{second.Port}'), (2, 19, 'MODBUS TCP'), " +
                           $"(3, 2, '127.0.0.1'), (3, 3, '{third.Port}'), (3, 19, 'MODBUS TCP')");
                db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'first', 'Monitoring'), (2, 'second', 'Monitoring')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1), (2, 2)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 1, 'u_i16'), (2, 2, 1, 'u_i16')");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    // The check runs at most every CheckInterval (3 h, the first 2.5 h after the start): due at once here.
                    var processor = (FiberSyncProcessor)typeof(MainMonitoringServer).GetField("_fiberSyncProcessor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
                    processor.CheckInterval = TimeSpan.Zero;
                    server.Start();

                    // Lowest address leads: stays master, now of two; the next becomes its slave.
                    var master = Written(first);
                    Assert.Equal(1, master.SetupInfo.ClientServer[0]);
                    Assert.Equal(2, master.SetupInfo.FiberOpticCountDev);
                    var slave = Written(second);
                    Assert.Equal(0, slave.SetupInfo.ClientServer[0]);
                    Assert.Equal(1, slave.SetupInfo.FiberOpticCountDev);
                    // Each write is applied (its size to the apply resource) and the device is released.
                    Assert.Equal(new byte[] { 0, 0, 0, (byte)System.Runtime.InteropServices.Marshal.SizeOf(typeof(stSetup)) }, second.Resources[Tuple.Create((ushort)3, (ushort)0, (ushort)0)]);
                    Assert.Equal("SLAVETIME 0;", second.Texts["SLAVETIME"]);
                    Thread.Sleep(1000);
                    // A device without fibre sync (SyncType bit 3) on the same line is left as it is.
                    Assert.False(third.Resources.ContainsKey(Tuple.Create((ushort)2, (ushort)0, (ushort)0)));
                    // Both resyncs are logged (log alarm list, on each device's first signal).
                    Assert.Equal("first,second", db.Scalar("select group_concat(distinct c.caller order by c.caller) from alarm_message m " +
                        "join alarm_state s on s.id_message = m.id join alarm_state_condition c on c.id_state = s.id where m.type_obj = 'LOG'"));
                }
            }
        }
    }
}
