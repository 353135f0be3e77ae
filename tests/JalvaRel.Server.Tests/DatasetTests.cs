/*
 * Checks how partial-discharge datasets travel from a device into dat_signals and back out as
 * pulses. Helpers build big-endian bytes and type-prefixed blocks. Some tests place resources and
 * registers on a loopback device, let MainMonitoringServer poll it, then read the stored rows.
 * Others build blocks with PdDatasets and decode them through TablePRPD, BlockCompressor,
 * DefaultHandlers and DataBlockRangeCollection. The PRPD and corrupt-header tests need no server,
 * and decoded pulses are compared by amplitude after sorting by time of arrival.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class DatasetTests
    {
        /// <summary>
        /// Takes the low length bytes of value, most significant first. For example, BigEndian(7,
        /// 2) shifts by 8 and then 0, giving { 0, 7 }; bits above length bytes are dropped by the
        /// byte cast.
        /// </summary>
        static byte[] BigEndian(uint value, int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(value >> (8 * (length - 1 - i)))).ToArray();
        }

        /// <summary>
        /// A block is its type as four big-endian bytes, one zero byte, then the ASCII payload, so
        /// Block(1, "PULSES") is 00 00 00 01 00 followed by the six letters. The stored rows later
        /// hold only the payload, so the server strips these five bytes.
        /// </summary>
        static byte[] Block(uint type, string data)
        {
            return BigEndian(type, 4).Concat(new byte[] { 0 }).Concat(Encoding.ASCII.GetBytes(data)).ToArray();
        }

        [Fact]
        public void PrpdTableTakesTheChannelShiftOfTheMatrix()
        {
            // As F73PostProcessor makes the stored PRPD table of a decoded dataset: a 90° channel shift moves
            // phase column 3 of 100 to column 28.
            var device = new PdChannelCollection<IComplexPulse> { Matrix = new MatrixCollection(null) };
            // Only an enabled channel gets a table, and the single matrix gives exactly one table,
            // which Single requires.
            device.Add(0, new PdChannel<IComplexPulse>(0, device) { IsEnabled = true });
            var matrix = new DevicePdMatrix(device.Matrix) { Channel = 0, Mx = 100, My = 10, ChannelShift = 90 };
            matrix.Items.Add(new DevicePdMatrixItem { X = 3, Y = 5, Count = 7 });
            device.Matrix.Add(matrix);
            var table = TablePRPD.Create(device).Single();
            // A quarter turn of a 100-column phase axis is 25 columns, so 3 + 25 = 28, and the
            // source column is left empty.
            Assert.Equal(7u, table.PRPD[28, 5]);
            Assert.Equal(0u, table.PRPD[3, 5]);
        }

        [Fact]
        public void Function73ConfigAndNewDatasetsLandInDatSignals()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "TIM3"))
            {
                var config = Encoding.ASCII.GetBytes("CONFIG-1");
                // The list entry stores datasetTime as four bytes of UTC Unix seconds, then two
                // bytes of dataset number 7 and two of block count 2. savetime later equals
                // datasetTime, so the seconds are read as UTC.
                var datasetTime = new DateTime(2026, 1, 2, 3, 4, 5);
                // Resource keys read as (function, dataset, block). Function 1 holds the
                // configuration, whose CRC ends up as the type of a row above 65535.
                device.Resources[Tuple.Create((ushort)1, (ushort)0, (ushort)0)] = config;
                // One dataset (number 7) of two blocks at datasetTime.
                device.Resources[Tuple.Create((ushort)4, (ushort)0, (ushort)0)] =
                    BigEndian((uint)new DateTimeOffset(datasetTime, TimeSpan.Zero).ToUnixTimeSeconds(), 4).Concat(BigEndian(7, 2)).Concat(BigEndian(2, 2)).ToArray();
                device.Resources[Tuple.Create((ushort)4, (ushort)7, (ushort)0)] = Block(0, "HEADER");
                device.Resources[Tuple.Create((ushort)4, (ushort)7, (ushort)1)] = Block(1, "PULSES");
                device.DataStore.HoldingRegisters[1] = 42;

                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, 'TIM3', 'f73', 1, 1, 2001, 1)");
                // Attributes 2 and 3 carry the loopback host and the device port, and 19 carries
                // the protocol string.
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}'), (1, 19, 'MODBUS TCP')");
                db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'archive', 'Archive')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 1, 'u_i16')");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Waits up to 40 s for both blocks (types below 65535) and the archive value.
                    // The loop does not assert, so the checks below run after the server is
                    // disposed and report whatever did arrive.
                    var deadline = DateTime.Now.AddSeconds(40);
                    while (DateTime.Now < deadline && (Convert.ToInt64(db.Scalar("select count(*) from dat_signals where type < 65535")) < 2 ||
                           db.Scalar("select value from dat_measures_online where id_item = 1") == null))
                    {
                        Thread.Sleep(250);
                    }
                }

                Assert.Equal(Function73Reader.GetConfigCrc(config), Convert.ToInt32(db.Scalar("select type from dat_signals where type > 65535")));
                // Block types become row types, and the stored value is the payload without the
                // five-byte prefix.
                Assert.Equal("HEADER", Encoding.ASCII.GetString((byte[])db.Scalar("select value from dat_signals where type = 0")));
                Assert.Equal("PULSES", Encoding.ASCII.GetString((byte[])db.Scalar("select value from dat_signals where type = 1")));
                Assert.Equal(datasetTime, Convert.ToDateTime(db.Scalar("select savetime from dat_signals where type = 0")));
                Assert.Equal(datasetTime, Convert.ToDateTime(db.Scalar("select max(savetime) from dat_signals_time")));
                // The archive register is read with the new dataset.
                Assert.Equal(42.0, Convert.ToDouble(db.Scalar("select value from dat_measures_online where id_item = 1")));
            }
        }

        [Fact]
        public void GisDmDatasetIsStoredWithItsPulseBlocksRepacked()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "GIS-DM"))
            {
                var time = new DateTime(2026, 1, 2, 3, 4, 5);
                // The 30 pulses alternate between channels 0 and 1, with times rising by 7.3 and
                // amplitudes of -60 + i. Sorting by arrival therefore restores the input order
                // across both channels, and the whole-number amplitudes compare exactly as floats.
                var pulses = Enumerable.Range(0, 30).Select(i => Tuple.Create(i % 2, 7.3 * i, -60f + i)).ToList();
                PdDatasets.Add(device, time, PdDatasets.Blocks("GIS-DM", 77, time, pulses));
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, 'GIS-DM', 'bay', 1, 1, 2001, 1)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}'), (1, 19, 'MODBUS TCP')");

                // The server's defaults (Use7zip, OptimizeDatasetSize): the dataset is one LZMA row (type 3) of optimized blocks.
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    db.WaitFor("select value from dat_signals where type = 3", TimeSpan.FromSeconds(40));
                }

                var blocks = BlockCompressor.GetBlocks((byte[])db.Scalar("select value from dat_signals where type = 3")).ToList();
                // Every pulse block (type 1) must begin with the column-format byte, which shows
                // it was repacked.
                Assert.All(blocks.Where(b => b.Type == 1), b => Assert.Equal(JalvaRel.Data.IXVANOR.GisDmPulseBlock.ColumnFormat, b.GetData()[0]));
                // Decodes with the header (type 0), all pulse blocks and the type 4 block, passing
                // null for the other inputs.
                var signals = DefaultHandlers.Items.GetSignals("GIS-DM", blocks.First(b => b.Type == 0).GetData(), blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList(),
                    null, null, blocks.First(b => b.Type == 4).GetData(), null);
                Assert.Equal(pulses.Select(p => p.Item3), signals.SelectMany(c => c).OrderBy(p => p.TimeOfArrival).Select(p => (float)p.ActualAmplitude));
                Assert.Equal(time, Convert.ToDateTime(db.Scalar("select starttime from dat_signals where type = 3")));
            }
        }

        /// <summary>
        /// A TDMM4PD dataset (pulses in type 4 blocks, no matrix) and a CDM-15's (header of its own, pulses in type 3
        /// blocks), stored by the server, give the pulses given through both of its read paths: GetPdData (the expert
        /// kernel's ranges) and the block cache the complex signals read (ConvertDataBlocks, then GetSignalsNoError).
        /// </summary>
        [Theory]
        [InlineData("TDMM4PD")]
        [InlineData("CDM-15")]
        public void CdmDatasetDecodesToThePulsesGivenThroughBothReadPaths(string deviceType)
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, deviceType))
            {
                var time = new DateTime(2026, 1, 2, 3, 4, 5);
                // Times rise from 2.5 to 7.25 to 11.0, so the arrival order equals the array order
                // whatever channel each pulse is on.
                var pulses = new[] { Tuple.Create(0, 2.5, -60f), Tuple.Create(1, 7.25, 35f), Tuple.Create(0, 11.0, 42f) };
                var blocks = PdDatasets.Blocks(deviceType, 77, time, pulses);
                PdDatasets.Add(device, time, blocks);
                db.Execute($"insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, '{deviceType}', 'cable', 1, 1, 2001, 1)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}'), (1, 19, 'MODBUS TCP')");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    // Waits until there is one dat_signals row per built block.
                    db.WaitFor("select count(*) from dat_signals", TimeSpan.FromSeconds(40), n => Convert.ToInt32(n) == blocks.Count);
                }

                // Fetches the stored range for unique number 2001 at the dataset time within one
                // hour, asking for the setup data this device type needs.
                var ranges = SqlCommands.GetRangeDataBlocks(2001, time, DefaultHandlers.Items.SetupNeeded(deviceType), TimeSpan.FromHours(1), 0, 1, 3, 4);
                var cache = DataBlockRangeCollection.ConvertDataBlocks(ranges.Items.Single(), deviceType);
                // Both read paths must give the same three amplitudes in arrival order.
                foreach (var signals in new IPdDevice<IComplexPulse>[] { ranges.GetJoinnedPdData(deviceType, true), DefaultHandlers.Items.GetSignalsNoError(deviceType, cache) })
                    Assert.Equal(pulses.Select(p => p.Item3), signals.SelectMany(c => c).OrderBy(p => p.TimeOfArrival).Select(p => (float)p.ActualAmplitude));
            }
        }

        /// <summary>A CDM header whose PRPD table lies past the matrix block gives no data, as other corrupt blocks do.</summary>
        [Fact]
        public void CorruptCdmHeaderGivesNoData()
        {
            var blocks = PdDatasets.Blocks("CDM-6/15/30/45", 1, DateTime.Now, new[] { Tuple.Create(0, 1.0, -50f) });
            // Blocks pair a type (Item1) with bytes (Item2). The first is the header, deserialized
            // here so one size can be changed.
            var header = blocks[0].Item2.Deserialize<JalvaRel.Data.CDMv2.stParameters>();
            // uint.MaxValue places the packed PRPD table far past the end of the matrix block.
            header.PDParameters.PDTableParam[0].PackedTableSize = uint.MaxValue;
            var range = new DataBlockRange();
            range.Blocks.Add(new F73Block(header.Serialize(), 0));
            range.Blocks.AddRange(blocks.Skip(1).Select(b => new F73Block(b.Item2, b.Item1)));
            // The decode yields null instead of throwing.
            Assert.Null(DataBlockRangeCollection.GetPdData(range, "CDM-6/15/30/45", true, new[] { range }));
        }
    }
}
