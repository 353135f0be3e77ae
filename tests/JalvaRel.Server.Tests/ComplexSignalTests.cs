/*
 * Runs formula-driven complex signals end to end and on their own. The first test seeds a database
 * with one polled Modbus device and one unpolled device whose items receive formula results. It
 * then starts MainMonitoringServer and watches dat_measures_online and dat_measures for the
 * computed value. The second test calls ComplexSignalProcessor.Execute directly to check that
 * variables bind by name and that every failure gives null.
 */
using System;
using System.Diagnostics;
using System.Threading;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.DB;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class ComplexSignalTests
    {
        [Fact]
        public void StartComputesFormulaOnNewValuesAndBrokenFormulaDoesNotStopOthers()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            {
                // With scale_A 0.1 on item 1, raw 1234 reads as 123.4, which gives the expected
                // 123.4 * 2 + 500 = 746.8.
                device.DataStore.HoldingRegisters[1] = 1234;
                device.DataStore.HoldingRegisters[11] = 500;
                // Device 1 is online and polled. Device 2 is offline, so its items only get values
                // written by the formulas.
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values " +
                           "(1, 'MODBUS TCP DEVICE', 'polled', 1, 1, 1001, 1), (2, 'MODBUS TCP DEVICE', 'formulas', 1, 1, 1002, 0)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}')");
                db.Execute("insert into dic_group (id_group, id_parent, s_name, type) values (1, null, 'polled', 'Monitoring'), (2, null, 'functions', 'Function')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1), (2, 2)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype, scale_A, scale_B) values " +
                           "(1, 1, 1, 'u_i16', 0.1, 0), (2, 1, 11, 'u_i16', 1, 0), (10, 2, 100, 'f', 1, 0), (11, 2, 101, 'f', 1, 0)");
                // The results go to items of an unpolled device. Signal 1 (item 11) does not compile; signal 2 (item 10) is a * 2 + b.
                db.Execute("insert into complex_signal (id_complex_signal, function) values (1, 'return a.NoSuchMember;'), (2, 'return a.Value * 2 + b.Value;')");
                // Variables bind to source items by the polled device's unique_number (1001) and a
                // register address, not by item id.
                db.Execute("insert into complex_signal_item (id_complex_signal, id_item, related_item_device_key, related_item_address, variable) values " +
                           "(1, 11, 1001, 1, 'a'), (2, 10, 1001, 1, 'a'), (2, 10, 1001, 11, 'b')");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    var value = db.WaitFor("select value from dat_measures_online where id_item = 10", TimeSpan.FromSeconds(40));
                    Assert.NotNull(value);
                    Assert.Equal(123.4 * 2 + 500, Convert.ToDouble(value), 2);
                    // Item 11 has no online row, which shows that signal 1 failed on its own while
                    // signal 2 still produced its value.
                    Assert.Null(db.Scalar("select value from dat_measures_online where id_item = 11"));

                    // A new value is computed again.
                    device.DataStore.HoldingRegisters[11] = 600;
                    // The value > 800 filter skips the earlier 746.8 and waits for 846.8 after
                    // register 11 changes.
                    value = db.WaitFor("select value from dat_measures_online where id_item = 10 and value > 800", TimeSpan.FromSeconds(20));
                    Assert.Equal(123.4 * 2 + 600, Convert.ToDouble(value), 2);
                    // There is one history row per computed value: the first result and the
                    // recomputed one.
                    Assert.Equal(2L, Convert.ToInt64(db.Scalar("select count(*) from dat_measures where id_item = 10")));
                }
            }
        }

        [Fact]
        public void FormulaBindsVariablesByNameAndFailuresGiveNoValue()
        {
            Func<string, DynamicVariable> variable = name => new DynamicVariable { Name = name, Value = new ComplexValue { Value = name == "a" ? 10 : 3 } };
            // b is listed before a, so a result of 7 proves binding by name; binding by position
            // would give 3 - 10 = -7.
            var variables = new[] { variable("b"), variable("a") };
            Assert.Equal(7.0, ComplexSignalProcessor.Execute(variables, "return a.Value - b.Value;"));
            Assert.Null(ComplexSignalProcessor.Execute(variables, "return a.Value / 0 * 0;"));
            Assert.Null(ComplexSignalProcessor.Execute(variables, "throw new InvalidOperationException();"));
            Assert.Null(ComplexSignalProcessor.Execute(variables, "return a.NoSuchMember;"));
        }
    }
}
