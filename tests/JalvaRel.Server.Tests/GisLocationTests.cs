using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JalvaRel.Circuit;
using JalvaRel.Server.DB;
using ModbusDevice;
using MySql.Data.MySqlClient;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class GisLocationTests
    {
        /// <summary>
        /// A GIS-DM dataset as the stand-in device makes it: the 40 pulses of channel 0, delayNs after each whole ms.
        /// </summary>
        static List<Tuple<int, byte[]>> Dataset(uint sensor, double delayNs) =>
            PdDatasets.Blocks("GIS-DM", sensor, DateTime.Now, Enumerable.Range(0, 40).Select(i => Tuple.Create(0, i + delayNs * 1e-6, -40f)));

        [Fact]
        public void FormulaLocatesDischargeBetweenSchematicSensors()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            {
                device.DataStore.HoldingRegisters[1] = 1;
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values " +
                           "(1, 'MODBUS TCP DEVICE', 'polled', 1, 1, 1000, 1), (2, 'MODBUS TCP DEVICE', 'formulas', 1, 1, 999, 0), " +
                           "(3, 'GIS-DM', 'bay 1', 1, 60, 1001, 0), (4, 'GIS-DM', 'bay 2', 1, 60, 1002, 0)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}')");
                db.Execute("insert into dic_group (id_group, id_parent, s_name, type) values (1, null, 'polled', 'Monitoring'), (2, null, 'functions', 'Function')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1), (2, 2)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 1, 'u_i16'), (10, 2, 100, 'f'), (11, 2, 101, 'f'), (12, 2, 102, 'f')");
                // Distance from the first sensor named to the source, both ways round; a sensor not on the schematic gives 65535.
                db.Execute("insert into complex_signal (id_complex_signal, function) values (1, 'return a.PDLocation(1001, 0, 1002, 0);'), " +
                           "(2, 'return a.PDLocation(1001, 0, 1003, 0);'), (3, 'return a.PDLocation(1002, 0, 1001, 0);')");
                db.Execute("insert into complex_signal_item (id_complex_signal, id_item, related_item_device_key, related_item_address, variable) values (1, 10, 1000, 1, 'a'), (2, 11, 1000, 1, 'a'), (3, 12, 1000, 1, 'a')");

                var schematic = new SavePackage();
                schematic.Attachments.Add(new Attachment { Name = "bay 1", Devices = { new DevId { D = 1001, C = 0 } } });
                schematic.Attachments.Add(new Attachment { Name = "bay 2", Devices = { new DevId { D = 1002, C = 0 } } });
                // Bay 2 sees each of the 40 pulses 30 ns after bay 1, in datasets of the last hours.
                using (var connection = new MySqlConnection(db.ConnectionString))
                {
                    connection.Open();
                    var command = new MySqlCommand("insert into dat_schematic (data) values (@schematic)", connection);
                    command.Parameters.AddWithValue("@schematic", schematic.ToByteArray());
                    command.ExecuteNonQuery();
                    var time = DateTime.Now.AddMinutes(-10);
                    foreach (var dataset in new[] { Tuple.Create(3, Dataset(1001, 0)), Tuple.Create(4, Dataset(1002, 30)) })
                    {
                        foreach (var block in dataset.Item2)
                        {
                            command = new MySqlCommand("insert into dat_signals (id_device, starttime, savetime, type, value) values (@device, @time, @time, @type, @value)", connection);
                            command.Parameters.AddWithValue("@device", dataset.Item1);
                            command.Parameters.AddWithValue("@time", time);
                            command.Parameters.AddWithValue("@type", block.Item1);
                            command.Parameters.AddWithValue("@value", block.Item2);
                            command.ExecuteNonQuery();
                        }
                    }
                }

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // 30 ns at the SF6 speed (0.2997 m/ns) is 8.99 m of path difference (relative mode: the section is
                    // as long as the delays show): the source is at bay 1's sensor, 0 m from it and 9 m from bay 2's
                    // as the pulse line (0.5 m bins) gives it.
                    Assert.Equal(0.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 10", TimeSpan.FromSeconds(40))), 3);
                    Assert.Equal(9.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 12", TimeSpan.FromSeconds(20))), 3);
                    Assert.Equal(65535.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 11", TimeSpan.FromSeconds(20))), 3);
                }
            }
        }
    }
}
