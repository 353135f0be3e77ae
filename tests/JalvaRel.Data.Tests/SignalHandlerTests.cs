/*
 * Tests how PD datasets are decoded through DefaultHandlers and SignalHandlers. Datasets built by
 * PdDatasets are served by a local Modbus TCP device and downloaded with Function73Reader. They
 * are then decoded into channels whose pulses, phases, matrix and waveforms are checked against
 * the generated pulses. Further tests cover a CDM reflectogram block and the null results for data
 * that cannot be read. Blocks are told apart by type number, and GetSignals takes the header,
 * pulse, setup, source and matrix blocks as separate arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class SignalHandlerTests
    {
        /// <summary>
        /// Written into each generated header and compared with the StartTime from GetHeaderData.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 3, 4, 5, 6, 7);

        /// <summary>Downloads the device's datasets as the program does: Function73Reader, command 4.</summary>
        static List<F73Block> Download(StandInDevice device)
        {
            var client = new TcpClient();
            using (var master = ModbusIpMaster.CreateIp(client))
            {
                client.Connect("127.0.0.1", device.Port);
                var reader = new Function73Reader();
                Function73ResultBlocks result = null;
                // The blocks arrive through the Result event. If it is not raised during Execute,
                // result stays null and reading result.Blocks throws NullReferenceException.
                reader.Result += (s, e) => result = (Function73ResultBlocks)e.Result;
                // Unit 1, the dataset command, and a start of DateTime.MinValue ask for every
                // stored dataset.
                reader.Execute(1, new F73ExecutionCondition { Command73 = Function73Reader.DatasetCommand, From = DateTime.MinValue }, master);
                return result.Blocks;
            }
        }

        [Theory]
        [InlineData("GIS-DM", 1e-6)]
        [InlineData("CDM-6/15/30/45", 1e-3)]
        public void StandInDatasetDecodesThroughTheBrowsersCall(string deviceType, double toaPrecision)
        {
            var pulses = new List<Tuple<int, double, float>>();
            for (int i = 0; i < 12; i++)
                pulses.Add(Tuple.Create(i % 3 == 0 ? 2 : 0, 3.7 * i + 0.000125, i % 2 == 0 ? -40f - i : 12.5f * i));
            using (var device = new StandInDevice(0, false, 1, deviceType))
            {
                PdDatasets.Add(device, Start, PdDatasets.Blocks(deviceType, 4242, Start, pulses));
                var blocks = Download(device);

                // As BasePDProwserPlugin.GetPdDevice: header 0, pulses 1 and 3, setup above 65535, source 2, matrix 4.
                var signals = DefaultHandlers.Items.GetSignals(deviceType, blocks.First(b => b.Type == 0).GetData(),
                    blocks.Where(b => b.Type == 1 || b.Type == 3).Select(b => b.GetData()).ToList(), blocks.FirstOrDefault(b => b.Type > 65535)?.GetData(),
                    blocks.FirstOrDefault(b => b.Type == 2)?.GetData(), blocks.FirstOrDefault(b => b.Type == 4)?.GetData(), new List<SignalHandlerDataBlock>());

                // Only channels that received pulses appear: 0 and 2.
                Assert.Equal(new[] { 0, 2 }, signals.Select(c => c.Number));
                Assert.Equal(4242, ((PdChannelCollection<IComplexPulse>)signals).Attributes.DeviceId);
                foreach (var channel in signals)
                {
                    var expected = pulses.Where(p => p.Item1 == channel.Number).ToList();
                    Assert.True(channel.IsEnabled);
                    Assert.Equal(1.0, channel.MeasureLength);
                    Assert.Equal(expected.Select(p => p.Item3), channel.Select(p => (float)p.ActualAmplitude));
                    // The allowed arrival error in ms is 1e-6 for GIS-DM and 1e-3 for CDM.
                    Assert.All(expected.Zip(channel, (e, p) => Math.Abs(e.Item2 - p.TimeOfArrival)), d => Assert.True(d < toaPrecision));
                    // Phase is the arrival time within a 20 ms period scaled to 360 degrees. For i
                    // = 3, 11.100125 % 20 / 20 * 360 ≈ 199.802.
                    Assert.All(expected.Zip(channel, (e, p) => Math.Abs(e.Item2 % 20 / 20 * 360 - p.Phase)), d => Assert.True(d < 0.01));
                    // Each channel's matrix counts every pulse of that channel.
                    Assert.Equal(expected.Count, ((DevicePdMatrix)signals.Matrix.Single(m => ((DevicePdMatrix)m).Channel == channel.Number)).Items.Sum(i => i.Count));
                }
                // Each pulse's form, kept with the pulse (GIS-DM) or in the source block (CDM), starts at its amplitude.
                ((PdChannelCollection<IComplexPulse>)signals).Waveform?.Init();
                Assert.All(signals.SelectMany(c => c), p => Assert.Equal((float)p.ActualAmplitude, ((IPulseSource)p).Points[0].Y));
                Assert.Equal(Start, SignalHandlers.Items.GetHandlerByType(deviceType).GetHeaderData(blocks[0].GetData()).StartTime);
            }
        }

        /// <summary>
        /// A CDM reflectogram block (type 8, as 021's OnlineTDRWindowViewModel saves one) gives its channel's
        /// Reflectogram, which the server's F73PostProcessor reads from GetSignalsNoError for dat_signals_info.
        /// </summary>
        [Fact]
        public void CdmReflectogramBlockGivesItsChannelsReflectogram()
        {
            var tdr = new CDMv2.stTDRParam { NumChan = 3, SizeRFM = 2, CountRFM = 2, dt = 4e-9f, Coeff = 0.5f };
            // The generated tuples hold (type, data), which are swapped into F73Block's (data,
            // type) order.
            var blocks = PdDatasets.Blocks("CDM-6/15/30/45", 1, Start, new[] { Tuple.Create(0, 1.0, -50f) }).Select(b => new F73Block(b.Item2, b.Item1)).ToList();
            // The block is the serialized stTDRParam followed by SizeRFM * CountRFM = 4 shorts.
            blocks.Add(new F73Block(tdr.Serialize().Concat(new short[] { 1000, -2000, 0, 4 }.SelectMany(BitConverter.GetBytes)).ToArray(), 8));

            var reflectogram = DefaultHandlers.Items.GetSignalsNoError("CDM-6/15/30/45", blocks).Single(c => c.Number == 2).Reflectogram;
            // dt of 4e-9 reads back as 4.
            Assert.Equal(4, reflectogram.Dt, 3);
            // Samples come out as value * Coeff / 1000, two reflectograms of 2 samples: 1000 gives
            // 0.5, -2000 gives -1, and 4 gives 0.002.
            Assert.Equal(new[] { new[] { 0.5, -1 }, new[] { 0, 0.002 } }, reflectogram.Items.Select(i => i.Signal));
        }

        [Fact]
        public void UnreadableDataGivesNull()
        {
            var blocks = PdDatasets.Blocks("GIS-DM", 1, Start, new[] { Tuple.Create(0, 1.0, -50f), Tuple.Create(0, 2.0, -45f) });
            var header = blocks[0].Item2;
            var pulses = blocks[1].Item2;

            // Unknown device type.
            Assert.Null(DefaultHandlers.Items.GetSignals("NO-SUCH-DEVICE", header, new List<byte[]> { pulses }, null, null, null));
            // A pulse block one byte short.
            Assert.Null(DefaultHandlers.Items.GetSignals("GIS-DM", header, new List<byte[]> { pulses.Take(pulses.Length - 1).ToArray() }, null, null, null));
            // A header cut to 10 bytes.
            Assert.Null(DefaultHandlers.Items.GetSignals("GIS-DM", header.Take(10).ToArray(), new List<byte[]> { pulses }, null, null, null));
            // GIS-DM blocks given to the CDM handler.
            Assert.Null(DefaultHandlers.Items.GetSignals("CDM-6/15/30/45", header, new List<byte[]> { pulses }, null, null, null));
            // A header that is no header tells no start time (the dataset is then stored at its read time).
            Assert.Null(SignalHandlers.Items.GetHandlerByType("GIS-DM").GetHeaderData(new byte[] { 1, 2, 3 }));
            // A block that is no pulse block is not repacked: the optimizer keeps it as it came.
            Assert.Throws<InvalidDataException>(() => GisDmPulseConverter.RepackPulseBlock(header));
        }
    }
}
