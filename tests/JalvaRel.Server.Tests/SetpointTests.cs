using System;
using System.Threading;
using JalvaRel.Server.DB;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class SetpointTests
    {
        [Fact]
        public void ValuePastSetpointRaisesAlarmAndItsReturnEndsIt()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            {
                // Raw 1500 with the item's scale_A of 0.1 gives 150, above the alarm limit of 100.
                device.DataStore.HoldingRegisters[1] = 1500;
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, 'MODBUS TCP DEVICE', 'sp', 1, 1, 3001, 1)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}')");
                db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'sp', 'Monitoring')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype, scale_A, create_message) values (1, 1, 1, 'u_i16', 0.1, 1)");
                // Alarm above 100, warning above 50.
                db.Execute("insert into dat_item_setpoint (id_item, type, mode, value) values (1, 'ALARM', 'MORE', 100), (1, 'WARNING', 'MORE', 50)");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    Assert.True(ServerDatabase.WaitUntil(() => Convert.ToInt64(db.Scalar("select count(*) from alarm_state where state = 2")) > 0));
                    Assert.Equal("ITEM", db.Scalar("select type_obj from alarm_message where id_obj = 1"));
                    Assert.Equal(2, Convert.ToInt32(db.Scalar("select state from dat_measures_online where id_item = 1")));

                    // 700 scales to 70, which is below the alarm limit but above the warning one,
                    // so a state 1 row is expected.
                    device.DataStore.HoldingRegisters[1] = 700;
                    Assert.True(ServerDatabase.WaitUntil(() => Convert.ToInt64(db.Scalar("select count(*) from alarm_state where state = 1")) > 0));

                    // 200 scales to 20, under both limits, and that closes the alarm message by
                    // filling its date_end.
                    device.DataStore.HoldingRegisters[1] = 200;
                    Assert.True(ServerDatabase.WaitUntil(() => db.Scalar("select date_end from alarm_message where id_obj = 1") != DBNull.Value));
                }
            }
        }
    }
}
