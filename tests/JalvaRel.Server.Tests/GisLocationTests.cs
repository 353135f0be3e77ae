using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.Server.DB;
using ModbusDevice;
using MySql.Data.MySqlClient;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class GisLocationTests
    {
        class Pulse : IComplexPulse
        {
            public double Phase { get; set; }
            public double Amplitude => ActualAmplitude;
            public double Time => ActualTimeOfArrival / 1000;
            public double ActualAmplitude { get; set; }
            public double ActualTimeOfArrival { get; set; }
            public double TimeOfArrival => ActualTimeOfArrival;
            public FilterState FilterState { get; set; }
            public IPdChannel<IComplexPulse> Owner { get; set; }
            public double AdditionalShift { get; set; }
            public float TimeDelay => 0;
            public float Duration => 0;
        }

        /// <summary>
        /// The GIS-DM dataset format is not in the checkout (its device library is missing): this test handler reads a
        /// pulse block of arrival times (ms, doubles) as channel 0.
        /// </summary>
        class ArrivalTimesHandler : IDeviceSignalHandler<IComplexPulse>
        {
            public string Type => "GIS-DM";
            public bool SetupNeeded => false;

            public IPdDevice<IComplexPulse> GetSignals(byte[] header, List<byte[]> pdPulseBlockData, byte[] setup, byte[] sourceData, byte[] matrix, List<SignalHandlerDataBlock> otherBlocks)
            {
                var device = new PdChannelCollection<IComplexPulse> { Matrix = null };
                var channel = new PdChannel<IComplexPulse>(0, device) { IsEnabled = true, MeasureLength = 1 };
                var data = pdPulseBlockData.SelectMany(b => b).ToArray();
                for (int i = 0; i < data.Length; i += 8)
                    channel.Add(new Pulse { ActualTimeOfArrival = BitConverter.ToDouble(data, i), ActualAmplitude = -40, Owner = channel, FilterState = FilterState.IS_VALID });
                device.Add(0, channel);
                return device;
            }
        }

        static byte[] Arrivals(double delayNs) => Enumerable.Range(0, 40).SelectMany(i => BitConverter.GetBytes(i + delayNs * 1e-6)).ToArray();

        [Fact]
        public void FormulaLocatesDischargeBetweenSchematicSensors()
        {
            DefaultHandlers.AddHandler(new ArrivalTimesHandler());
            try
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
                    db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 1, 'u_i16'), (10, 2, 100, 'f'), (11, 2, 101, 'f')");
                    // Distance between the two bays' sensors; a sensor not on the schematic gives 65535.
                    db.Execute("insert into complex_signal (id_complex_signal, function) values (1, 'return a.PDLocation(1001, 0, 1002, 0);'), (2, 'return a.PDLocation(1001, 0, 1003, 0);')");
                    db.Execute("insert into complex_signal_item (id_complex_signal, id_item, related_item_device_key, related_item_address, variable) values (1, 10, 1000, 1, 'a'), (2, 11, 1000, 1, 'a')");

                    var schematic = new SavePackage();
                    schematic.Attachments.Add(new Attachment { Name = "bay 1", Devices = { new DevId { D = 1001, C = 0 } } });
                    schematic.Attachments.Add(new Attachment { Name = "bay 2", Devices = { new DevId { D = 1002, C = 0 } } });
                    // Bay 2 sees each of the 40 pulses 30 ns after bay 1, in datasets of the last hours.
                    using (var connection = new MySqlConnection(db.ConnectionString))
                    {
                        connection.Open();
                        var command = new MySqlCommand("insert into dat_schematic (data) values (@schematic); insert into dat_signals (id_device, starttime, savetime, type, value) values " +
                                                       "(3, now() - interval 10 minute, now() - interval 10 minute, 0, x'00'), (3, now() - interval 10 minute, now() - interval 10 minute, 1, @first), " +
                                                       "(4, now() - interval 10 minute, now() - interval 10 minute, 0, x'00'), (4, now() - interval 10 minute, now() - interval 10 minute, 1, @second)", connection);
                        command.Parameters.AddWithValue("@schematic", schematic.ToByteArray());
                        command.Parameters.AddWithValue("@first", Arrivals(0));
                        command.Parameters.AddWithValue("@second", Arrivals(30));
                        command.ExecuteNonQuery();
                    }

                    using (var server = new MainMonitoringServer(db.ConnectionString))
                    {
                        server.Start();
                        // 30 ns at the SF6 speed (0.2997 m/ns) is 8.99 m of path difference (relative mode: the section is
                        // as long as the delays show); 9 m as the pulse line (0.5 m bins) gives it.
                        Assert.Equal(9.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 10", TimeSpan.FromSeconds(40))), 3);
                        Assert.Equal(65535.0, Convert.ToDouble(db.WaitFor("select value from dat_measures_online where id_item = 11", TimeSpan.FromSeconds(20))), 3);
                    }
                }
            }
            finally
            {
                DefaultHandlers.Items.TryRemove("GIS-DM", out _);
            }
        }
    }
}
