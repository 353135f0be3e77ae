// Part of the stand-in device: the PD datasets a measuring instrument of the maker keeps for function 73 (resource
// (4, 0, 0) the index, (4, n, b) the blocks, as StandInDevice serves them), in the layouts that JalvaRel.Data documents:
//  - the IXVANOR class (GIS-DM family): header IXVANOR.stParameters, one GisDmPulseBlock a channel as the device writes it
//    (UHF channels, amplitudes in dBm, a form of FormLength samples a pulse), the averaged PRPD tables (stAvgPDTables);
//  - the CDM family (CDMv2MergePlugin's types and the TDMMs): header CDMv2.stParameters, one CdmPulseBlock a channel (HF,
//    mV), the pulse forms in the source block (type 2), the zlib-packed PRPD tables in the matrix block (type 4); the
//    TDMM4PD its pulse blocks as type 4 and no tables (021 TDMM4PDOLDSignalBrowser); the CDM-15/30/45 a header of their
//    own (CDM30.stParameters, CDM-45 CDM45.stParameters), pulse blocks as type 3 and no forms or tables (023 CDM45Browser).
// A pulse is given by its channel, arrival time (ms from the start of the measurement) and amplitude; the device measures
// MeasureTime ms at Frequency Hz.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalvaRel.Data;

namespace ModbusDevice
{
    public static class PdDatasets
    {
        public const float Frequency = 50;
        public const uint MeasureTime = 1000;
        public const int FormLength = 16;
        private const int PhaseBins = 36, AmplitudeBins = 32;
        private static readonly string[] CdmFamily = { "FILTERPD", "TDMM4PD", "TDMM4PDv2", "TDMM4PDv3", "TDMM8OVM", "TIM3", "CT-Relay" };

        public static bool IsCdmFamily(string deviceType) => deviceType.StartsWith("CDM") || CdmFamily.Contains(deviceType);

        /// <summary>
        /// The blocks (type, bytes) of a dataset of deviceType started at start with these pulses (channel, ms, amplitude).
        /// </summary>
        public static List<Tuple<int, byte[]>> Blocks(string deviceType, uint deviceId, DateTime start, IEnumerable<Tuple<int, double, float>> pulses)
        {
            var channels = pulses.GroupBy(p => p.Item1).OrderBy(g => g.Key).ToList();
            var startTime = (uint)new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), TimeSpan.Zero).ToUnixTimeSeconds();
            return IsCdmFamily(deviceType) ? CdmBlocks(deviceType, deviceId, startTime, channels) : GisDmBlocks(deviceId, startTime, channels);
        }

        /// <summary>
        /// Adds a dataset at time (device clock) to the device's function-73 resources, numbered after the last.
        /// </summary>
        public static void Add(StandInDevice device, DateTime time, IEnumerable<Tuple<int, byte[]>> blocks)
        {
            var list = blocks.ToList();
            var key = Tuple.Create((ushort)4, (ushort)0, (ushort)0);
            var index = device.Resources.TryGetValue(key, out var stored) ? stored : new byte[0];
            var number = (ushort)(index.Length / 8 + 1);
            var seconds = (uint)new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), TimeSpan.Zero).ToUnixTimeSeconds();
            for (ushort b = 0; b < list.Count; b++)
                device.Resources[Tuple.Create((ushort)4, number, b)] = BigEndian(list[b].Item1, 4).Concat(new byte[] { 0 }).Concat(list[b].Item2).ToArray();
            device.Resources[key] = index.Concat(BigEndian(seconds, 4)).Concat(BigEndian(number, 2)).Concat(BigEndian(list.Count, 2)).ToArray();
        }

        private static IEnumerable<byte> BigEndian(long value, int length) => Enumerable.Range(0, length).Select(i => (byte)(value >> (8 * (length - 1 - i))));

        private static List<Tuple<int, byte[]>> GisDmBlocks(uint deviceId, uint startTime, List<IGrouping<int, Tuple<int, double, float>>> channels)
        {
            var header = new JalvaRel.Data.IXVANOR.stParameters
            {
                DeviceID = deviceId, StartTime = startTime, SyncType = 1, Frequency = Frequency,
                PDParameters = { StopRead1 = MeasureTime, StopRead2 = MeasureTime, Param = new JalvaRel.Data.IXVANOR.stChPDParameters[JalvaRel.Data.IXVANOR.stPDParameters.ChannelCount] },
                Temperature = Enumerable.Repeat((byte)95, 8).ToArray(), Humidity = new byte[] { 40, 0 }
            };
            var tables = new JalvaRel.Data.IXVANOR.stAvgPDTables
            {
                PRPDTablePhaseResolution = PhaseBins, PRPDTableAmplResolution = AmplitudeBins,
                PDTableParam = new JalvaRel.Data.IXVANOR.stAvgPDTableParam[JalvaRel.Data.IXVANOR.stAvgPDTables.ChannelCount]
            };
            var pulseBlocks = new List<Tuple<int, byte[]>>();
            var cells = new MemoryStream();
            foreach (var channel in channels)
            {
                header.PDParameters.Channels |= 1UL << channel.Key;
                header.PDParameters.Param[channel.Key] = new JalvaRel.Data.IXVANOR.stChPDParameters { PDSource = 1, ChannelSensitivity = 1, SumPDAmpl = (uint)channel.Count(), Q02mV = channel.Max(p => p.Item3) };
                float min = channel.Min(p => p.Item3), max = channel.Max(p => p.Item3);
                var table = Table(channel, p => max > min ? (p.Item3 - min) / (max - min) : 0);
                foreach (var cell in table.Where(c => c.Value > 0))
                    cells.Write(new[] { (byte)cell.Key.Item1, (byte)cell.Key.Item2 }.Concat(BitConverter.GetBytes((ushort)cell.Value)).ToArray(), 0, 4);
                tables.PDTableParam[channel.Key] = new JalvaRel.Data.IXVANOR.stAvgPDTableParam { On = 1, Min = min, Max = max, PRPDAvgs = (uint)(MeasureTime * Frequency / 1000), Amplitude = max, Q02mV = max, PRPDPackedSize = (uint)table.Count(c => c.Value > 0) * 4 };
                var block = new MemoryStream();
                var writer = new BinaryWriter(block);
                writer.Write((byte)0);
                writer.Write((byte)channel.Key);
                writer.Write((byte)1);
                writer.Write(Frequency);
                writer.Write(MeasureTime);
                writer.Write(1f);
                writer.Write(10f);
                writer.Write((ushort)FormLength);
                writer.Write((uint)channel.Count());
                foreach (var pulse in channel)
                {
                    var period = (uint)Math.Floor(pulse.Item2 * Frequency / 1000);
                    writer.Write(period);
                    writer.Write((uint)Math.Round((pulse.Item2 - period * 1000 / Frequency) * 1e6));
                    writer.Write(pulse.Item3);
                    foreach (var sample in Form(pulse.Item3))
                        writer.Write(sample);
                }
                writer.Flush();
                pulseBlocks.Add(Tuple.Create(1, block.ToArray()));
            }
            var result = new List<Tuple<int, byte[]>> { Tuple.Create(0, header.Serialize()) };
            result.AddRange(pulseBlocks);
            result.Add(Tuple.Create(4, tables.Serialize().Concat(cells.ToArray()).ToArray()));
            return result;
        }

        private static List<Tuple<int, byte[]>> CdmBlocks(string deviceType, uint deviceId, uint startTime, List<IGrouping<int, Tuple<int, double, float>>> channels)
        {
            var ownHeader = deviceType == "CDM-15" || deviceType == "CDM-30" || deviceType == "CDM-45";
            var pulseType = deviceType == "TDMM4PD" ? 4 : ownHeader ? 3 : 1;
            var header = new JalvaRel.Data.CDMv2.stParameters
            {
                DeviceID = deviceId, StartTime = startTime, SyncType = 1, Frequency = Frequency,
                PDParameters = { PRPDTablePhaseResolution = PhaseBins, PRPDTableAmplResolution = AmplitudeBins, SumPRPDSecSaved = (ushort)(MeasureTime / 1000),
                                 PDTableParam = new JalvaRel.Data.CDMv2.stPDTableParam[JalvaRel.Data.CDMv2.stPDParameters.ChannelCount] }
            };
            var result = new List<Tuple<int, byte[]>>();
            var forms = new MemoryStream();
            var tables = new MemoryStream();
            foreach (var channel in channels)
            {
                var maxVoltage = channel.Max(p => Math.Abs(p.Item3));
                var table = Table(channel, p => maxVoltage > 0 ? (p.Item3 + maxVoltage) / (2 * maxVoltage) : 0.5);
                var counts = new byte[PhaseBins * AmplitudeBins * 2];
                foreach (var cell in table)
                    BitConverter.GetBytes((ushort)cell.Value).CopyTo(counts, (cell.Key.Item1 * AmplitudeBins + cell.Key.Item2) * 2);
                var packed = Ionic.Zlib.ZlibStream.CompressBuffer(counts);
                header.PDParameters.PDTableParam[channel.Key] = new JalvaRel.Data.CDMv2.stPDTableParam
                {
                    On = 1, MaxVoltage = maxVoltage, PRPDAvgs = (uint)(MeasureTime * Frequency / 1000), Q02mV = maxVoltage, ChannelSensitivity = 1,
                    PackedTableShift = (uint)tables.Length, PackedTableSize = (uint)packed.Length, SumPDPlus = (uint)channel.Count(p => p.Item3 >= 0), SumPDMinus = (uint)channel.Count(p => p.Item3 < 0)
                };
                tables.Write(packed, 0, packed.Length);
                var block = new MemoryStream();
                var writer = new BinaryWriter(block);
                writer.Write((byte)channel.Key);
                writer.Write(Frequency);
                writer.Write(MeasureTime);
                writer.Write(1f);
                writer.Write((uint)channel.Count());
                foreach (var pulse in channel)
                {
                    var periods = pulse.Item2 * Frequency / 1000;
                    writer.Write((uint)Math.Floor(periods));
                    writer.Write((ushort)Math.Round((periods - Math.Floor(periods)) * 36000));
                    writer.Write(pulse.Item3);
                    foreach (var sample in Form(pulse.Item3))
                        forms.Write(BitConverter.GetBytes(sample), 0, 4);
                }
                writer.Flush();
                result.Add(Tuple.Create(pulseType, block.ToArray()));
            }
            result.Insert(0, Tuple.Create(0, ownHeader ? OwnHeader(deviceType == "CDM-45", channels) : header.Serialize()));
            if (!ownHeader)
                result.Add(Tuple.Create(2, forms.ToArray()));
            if (pulseType == 1)
                result.Add(Tuple.Create(4, tables.ToArray()));
            return result;
        }

        /// <summary>
        /// The CDM-15/30 header (CDM30.stParameters), or the CDM-45's (CDM45.stParameters): the channels on, their
        /// sensitivity, Q02 and pulse counts.
        /// </summary>
        private static byte[] OwnHeader(bool cdm45, List<IGrouping<int, Tuple<int, double, float>>> channels)
        {
            var param = new JalvaRel.Data.CDM45.stChPDParameters[cdm45 ? JalvaRel.Data.CDM45.stPDParameters.ChannelCount : JalvaRel.Data.CDM30.stPDParameters.ChannelCount];
            ulong on = 0;
            foreach (var channel in channels)
            {
                on |= 1UL << channel.Key;
                param[channel.Key] = new JalvaRel.Data.CDM45.stChPDParameters { ChannelSensitivity = 1, Q02mV = channel.Max(p => Math.Abs(p.Item3)),
                                                                              SumPDPlus = (uint)channel.Count(p => p.Item3 >= 0), SumPDMinus = (uint)channel.Count(p => p.Item3 < 0) };
            }
            return cdm45 ? new JalvaRel.Data.CDM45.stParameters { PDParameters = { Channels = on, Param = param } }.Serialize()
                         : new JalvaRel.Data.CDM30.stParameters { PDParameters = { Channels = on, Param = param } }.Serialize();
        }

        /// <summary>
        /// Pulse counts by (phase bin, amplitude bin); level gives a pulse's place (0..1) in the amplitude range.
        /// </summary>
        private static Dictionary<Tuple<int, int>, int> Table(IEnumerable<Tuple<int, double, float>> pulses, Func<Tuple<int, double, float>, double> level)
        {
            var table = new Dictionary<Tuple<int, int>, int>();
            foreach (var pulse in pulses)
            {
                var phase = pulse.Item2 * Frequency / 1000 % 1;
                var key = Tuple.Create((int)(phase * PhaseBins), (int)Math.Round(level(pulse) * (AmplitudeBins - 1)));
                table.TryGetValue(key, out var count);
                table[key] = count + 1;
            }
            return table;
        }

        /// <summary>
        /// The pulse's form: an oscillation from its amplitude, halving every other sample.
        /// </summary>
        private static IEnumerable<float> Form(float amplitude) => Enumerable.Range(0, FormLength).Select(i => (float)(amplitude * Math.Cos(i * Math.PI / 2) * Math.Pow(0.5, i / 2.0)));
    }
}
