using System;
using System.Diagnostics;
using System.Threading;
using JalvaRel.Server.DB;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class ClockSyncTests
    {
        /// <summary>A device with its own clock (function-71 "TIME" text commands) and one monitoring register.</summary>
        static StandInDevice AddDevice(ServerDatabase db, int id, TimeSpan clockOffset, string attributes = "")
        {
            var device = new StandInDevice(0, false, 1, "GISDM") { ClockOffset = clockOffset };
            device.DataStore.HoldingRegisters[1] = (ushort)id;
            db.Execute($"insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values ({id}, 'GISDM', 'd{id}', 1, 1, {4000 + id}, 1)");
            db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values ({id}, 2, '127.0.0.1'), ({id}, 3, '{device.Port}'), ({id}, 19, 'MODBUS TCP'){attributes}");
            db.Execute($"insert into dic_group (id_group, s_name, type) values ({id}, 'g{id}', 'Monitoring')");
            db.Execute($"insert into dat_device_group (id_device, id_group) values ({id}, {id})");
            db.Execute($"insert into dat_item (id_item, id_group, addr, s_datatype) values ({id}, {id}, 1, 'u_i16')");
            return device;
        }

        static double Skew(StandInDevice device)
        {
            return Math.Abs((device.Clock - DateTime.Now).TotalSeconds);
        }

        [Fact]
        public void DeviceClockThatDiffersIsSetFromTheServerClock()
        {
            using (var db = new ServerDatabase())
            using (var behind = AddDevice(db, 41, TimeSpan.FromHours(-2)))
            using (var close = AddDevice(db, 42, TimeSpan.FromSeconds(5)))
            using (var disabled = AddDevice(db, 43, TimeSpan.FromHours(1), ", (43, 16, '1')"))
            // Attribute 17: the device is the clock source; the host clock is set through kernel32, absent on Mono.
            using (var source = AddDevice(db, 44, TimeSpan.FromHours(2), ", (44, 16, '1'), (44, 17, '1')"))
            // dat_device.time_offset 2 (h): the device keeps its own time zone; 45 is right, 46 is three hours ahead of it.
            using (var zoned = AddDevice(db, 45, TimeSpan.FromHours(2) - TimeZoneInfo.Local.GetUtcOffset(DateTime.Now)))
            using (var zonedAhead = AddDevice(db, 46, TimeSpan.FromHours(5) - TimeZoneInfo.Local.GetUtcOffset(DateTime.Now)))
            using (var server = new MainMonitoringServer(db.ConnectionString))
            {
                db.Execute("update dat_device set time_offset = 2 where id_device in (45, 46)");
                server.Start();
                Assert.True(ServerDatabase.WaitUntil(() => Skew(behind) < 3));
                Assert.True(ServerDatabase.WaitUntil(() => db.Scalar("select count(*) from dat_measures_online where id_item in (42, 43, 44, 45, 46)").Equals(5L)));
                // The device in its own time zone is left alone (no clock set, no datasets cleared); the one ahead is set
                // and clears only the datasets after its own new time.
                Assert.False(zoned.Texts.ContainsKey("CLEARFILESONDATE"));
                Assert.InRange(Skew(zonedAhead), Skew(zoned) - 3, Skew(zoned) + 3);
                var cleared = DateTime.ParseExact(zonedAhead.Texts["CLEARFILESONDATE"].Substring(17, 15), "yyyyMMdd HHmmss", null);
                Assert.InRange((cleared - zonedAhead.Clock).TotalMinutes, 4.9, 5.1);
                // Within the 10 s tolerance, and with sync disabled (attribute 16), the clock is left alone.
                Assert.InRange(Skew(close), 4, 6);
                Assert.InRange(Skew(disabled), 3590, 3610);
                // The failed host-clock call leaves the device clock as it was and the read goes on (its value is stored).
                Assert.InRange(Skew(source), 7190, 7210);
            }
        }
    }
}
