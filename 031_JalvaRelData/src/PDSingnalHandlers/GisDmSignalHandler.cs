/*
 * Builds a channel collection from a GIS-DM family dataset. When the header is read, it sets the
 * device identity, sync type, phase shift and the channels switched on. Pulse blocks then add
 * ComplexPulses and overwrite each channel's source, sensitivity and measure length. The mains
 * frequency comes from the header, otherwise from the first pulse block that gives one, otherwise
 * 50 Hz. The matrix block is read last, so each averaged PRPD pattern can copy its HF/UHF type and
 * sensitivity from the channel already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.Data.PDSingnalHandlers
{
    /// <summary>
    /// The signal handler of the IXVANOR-class devices (the GIS-DM family): header stParameters (IXVANOR), pulse blocks
    /// GisDmPulseBlock in either format, matrix block (type 4) the averaged PRPD tables: stAvgPDTables, then for each of
    /// its channels in turn PRPDPackedSize / 4 cells of phase bin (byte), amplitude bin (byte) and count (16 bits). The
    /// family's IXVANOR-S and portable analyzers (DIMLOC, IDR-10, R2200, AR700) keep headers of their own, which are not
    /// read: their channels are those of their pulse blocks.
    /// </summary>
    public class GisDmSignalHandler : BasePdSignalHandler
    {
        public GisDmSignalHandler(string type, bool readsHeader) : base(type, readsHeader)
        {
        }

        protected override uint GetStartTime(byte[] header) => header.Deserialize<stParameters>().StartTime;

        protected override PdChannelCollection<IComplexPulse> Decode(byte[] header, List<byte[]> pulseBlocks, byte[] setup, byte[] sourceData, byte[] matrix)
        {
            var device = new PdChannelCollection<IComplexPulse>();
            float frequency = 0;
            if (ReadsHeader)
            {
                var parameters = header.Deserialize<stParameters>();
                device.Attributes.DeviceId = parameters.DeviceID;
                device.SyncType = parameters.SyncType;
                device.PhaseShift = parameters.PDParameters.PhaseShift;
                device.MaxChannels = stPDParameters.ChannelCount;
                frequency = parameters.Frequency;
                for (int i = 0; i < stPDParameters.ChannelCount; i++)
                {
                    // Bit i of the Channels mask enables channel i: for example, a mask of 5
                    // enables channels 0 and 2.
                    if ((parameters.PDParameters.Channels & (1UL << i)) == 0)
                        continue;
                    var channel = GetChannel(device, i);
                    SetSource(channel, parameters.PDParameters.Param[i].PDSource, parameters.PDParameters.Param[i].ChannelSensitivity);
                    // Channels 0 to 2 take StopRead1 and the rest StopRead2, converted from ms to
                    // s.
                    channel.MeasureLength = (i < 3 ? parameters.PDParameters.StopRead1 : parameters.PDParameters.StopRead2) / 1000.0;
                }
            }
            foreach (var data in pulseBlocks)
            {
                var block = GisDmPulseBlock.Read(data);
                var channel = GetChannel(device, block.Channel);
                SetSource(channel, block.Source, block.Sensitivity);
                channel.MeasureLength = block.MeasureTime / 1000.0;
                // This is reached only while no positive frequency is known yet, so the header's
                // frequency, or the first block's, is kept.
                if (frequency <= 0)
                    frequency = block.Frequency;
                // The last block with a positive SampleStep sets the sampling period.
                if (block.SampleStep > 0)
                    device.WaveformSamplingPeriod = block.SampleStep;
                // Once any block has forms and pulses, the flag stays true.
                device.WaveformsLoaded |= block.FormLength > 0 && block.Periods.Length > 0;
                // Each block's pulses use that block's own frequency, falling back to 50 Hz.
                var period = GetPeriod(block.Frequency);
                for (int i = 0; i < block.Periods.Length; i++)
                {
                    // Delays are in ns. At 50 Hz (0.02 s period), a delay of 25,000,000 ns is
                    // 0.025 s, giving a phase of 450 % 360 = 90°. In period 3 the time is (0.06 +
                    // 0.025) × 1000 = 85 ms.
                    var delay = block.Delays[i] * 1e-9;
                    channel.Add(new ComplexPulse(channel, delay / period * 360 % 360, block.Amplitudes[i], (block.Periods[i] * period + delay) * 1000)
                    {
                        Points = block.Forms[i].Select(y => new ADCPoint { Y = y }).ToList()
                    });
                }
            }
            device.Period = GetPeriod(frequency);
            if (!ReadsHeader)
                device.MaxChannels = device.Values.Select(c => c.Number + 1).DefaultIfEmpty().Max();
            if (matrix != null && matrix.Length > 0)
                device.Matrix = ReadMatrix(matrix, device, 1 / device.Period);
            return device;
        }

        /// <summary>
        /// A source of 0 means HF; any other value means UHF.
        /// </summary>
        private static void SetSource(PdChannel<IComplexPulse> channel, byte source, float sensitivity)
        {
            channel.IsHF = source == 0;
            channel.MeasurementType = channel.IsHF ? MeasurementType.HF : MeasurementType.UHF;
            channel.Sens = sensitivity;
        }

        /// <summary>
        /// The tables follow stAvgPDTables one after another. Position advances through every
        /// table, disabled ones included, so later tables stay aligned; disabled patterns are read
        /// but not added. Each 4-byte cell holds the phase bin, the amplitude bin and a 16-bit
        /// count. MeasurementLenght is averages over frequency: for example, 500 averages at 50 Hz
        /// gives 10 s.
        /// </summary>
        public static MatrixCollection ReadMatrix(byte[] data, PdChannelCollection<IComplexPulse> device, double frequency)
        {
            var tables = data.Deserialize<stAvgPDTables>();
            var result = new MatrixCollection(device) { Frequency = frequency };
            var position = Marshal.SizeOf(typeof(stAvgPDTables));
            for (int i = 0; i < tables.PDTableParam.Length; i++)
            {
                var table = tables.PDTableParam[i];
                // Without a decoded channel i, the pattern is not HF, is UHF, and has sensitivity
                // 0.
                device.TryGetValue(i, out var channel);
                var pattern = new DevicePdMatrix(result)
                {
                    Channel = i,
                    IsEnabled = table.On > 0,
                    IsHf = channel?.IsHF ?? false,
                    MeasurementType = channel?.MeasurementType ?? MeasurementType.UHF,
                    Sens = channel?.Sens ?? 0,
                    Mx = tables.PRPDTablePhaseResolution,
                    My = tables.PRPDTableAmplResolution,
                    MinAmp = table.Min,
                    MaxAmp = table.Max,
                    Amplitude = table.Amplitude,
                    PDI = table.PDI,
                    Energy = table.Energy,
                    Q02mV = table.Q02mV,
                    Freq = frequency,
                    MeasurementLenght = table.PRPDAvgs / frequency
                };
                // Integer division drops a trailing partial cell: for example, 1002 bytes read as
                // 250 cells.
                for (int cell = 0; cell < table.PRPDPackedSize / 4; cell++, position += 4)
                    pattern.Items.Add(new DevicePdMatrixItem { X = data[position], Y = data[position + 1], Count = BitConverter.ToUInt16(data, position + 2) });
                if (pattern.IsEnabled)
                    result.Add(pattern);
            }
            return result;
        }
    }
}
