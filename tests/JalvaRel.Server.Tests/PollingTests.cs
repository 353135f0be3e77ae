/*
 * Runs the monitoring server against a test database and a Modbus TCP StandInDevice. It checks
 * three things: polled holding registers reach dat_measures_online after scaling, the device with
 * online = 0 is skipped, and disposing the server ends polling. All device, attribute, group and
 * item rows are inserted before the server is built and started.
 */
using System;
using System.Diagnostics;
using System.Threading;
using JalvaRel.Server.DB;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class PollingTests
    {
        [Fact]
        public void StartPollsOnlineModbusTcpDeviceAndDisposeStopsIt()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            {
                // Registers 1 and 11 (holding, one-based in dat_item.addr).
                device.DataStore.HoldingRegisters[1] = 1234;
                device.DataStore.HoldingRegisters[11] = 500;
                // Device 2 uses the same endpoint as device 1 but has online = 0, so a row for its
                // item 3 could only come from polling a device marked offline.
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values " +
                           "(1, 'MODBUS TCP DEVICE', 'polled', 1, 1, 1001, 1), (2, 'MODBUS TCP DEVICE', 'offline', 1, 1, 1002, 0)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}'), " +
                           $"(2, 2, '127.0.0.1'), (2, 3, '{device.Port}')");
                db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'polled', 'Monitoring'), (2, 'offline', 'Monitoring')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1), (2, 2)");
                // The expected values fit raw * scale_A + scale_B: item 1 reads 1234 * 0.1 + 0 =
                // 123.4, and item 2 reads 500 * 1 + 5 = 505.
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype, scale_A, scale_B) values " +
                           "(1, 1, 1, 'u_i16', 0.1, 0), (2, 1, 11, 'u_i16', 1, 5), (3, 2, 1, 'u_i16', 1, 0)");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Only item 2 is waited for, up to 40 seconds; item 1 of the same group is
                    // then read directly.
                    var value = db.WaitFor("select value from dat_measures_online where id_item = 2", TimeSpan.FromSeconds(40));
                    Assert.NotNull(value);
                    Assert.Equal(505.0, Convert.ToDouble(value), 3);
                    Assert.Equal(123.4, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 1")), 3);
                    // The device with online = 0 is not polled.
                    Assert.Null(db.Scalar("select value from dat_measures_online where id_item = 3"));
                }

                // Disposed: the measures stop growing.
                Thread.Sleep(1500);
                // Counted after the pause that follows disposal. Register 11 is then changed so
                // that any poll still running would have a new value to store, and the count must
                // be unchanged three seconds later.
                var count = Convert.ToInt64(db.Scalar("select count(*) from dat_measures"));
                device.DataStore.HoldingRegisters[11] = 600;
                Thread.Sleep(3000);
                Assert.Equal(count, Convert.ToInt64(db.Scalar("select count(*) from dat_measures")));
            }
        }
    }
}
