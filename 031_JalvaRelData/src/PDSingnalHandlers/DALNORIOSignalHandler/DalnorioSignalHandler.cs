/*
 * Turns a dataset that holds only transport matrices into a channel collection with no pulses.
 * Decode parses the matrix block, or block 0 when no matrix block is given, into one or more
 * transport matrices. For each one it makes a channel and a DevicePdMatrix whose cells count the
 * non-zero PRPS values by phase bin and scaled amplitude. The collection's Frequency and Period
 * come from the last matrix parsed, and MaxChannels is set once every matrix has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data.CommonDataModel;

namespace JalvaRel.Data.PDSingnalHandlers.DALNORIOSignalHandler
{
    /// <summary>
    /// The signal handler of DALNORIO datasets, whose block 0 (header and matrix at once) holds the channels' transport
    /// matrices (TransportMatrix.ParseMultichannel). Each matrix gives a channel without pulses and a PRPD matrix of M
    /// phase bins and AmplitudeBins amplitude bins over the range of its PRPS values, counting the PRPS cells
    /// (period, phase bin) that hold a value.
    /// </summary>
    public class DalnorioSignalHandler : BasePdSignalHandler
    {
        public const int AmplitudeBins = 128;

        public DalnorioSignalHandler() : base("DALNORIO", false)
        {
        }

        protected override PdChannelCollection<IComplexPulse> Decode(byte[] header, List<byte[]> pulseBlocks, byte[] setup, byte[] sourceData, byte[] matrix)
        {
            var device = new PdChannelCollection<IComplexPulse>();
            device.Matrix = new MatrixCollection(device);
            foreach (var source in TransportMatrix.ParseMultichannel(matrix ?? header))
            {
                var frequency = source.Header.Freq > 0 ? source.Header.Freq : 50;
                var type = GetMeasurementType((DALNORIOMeasurementType)source.Header.DataType);
                var channel = GetChannel(device, source.Header.Channel);
                channel.MeasurementType = type;
                // P periods at the given frequency: for example, P = 50 at 50 Hz gives 1 s.
                channel.MeasureLength = source.Header.P / frequency;
                // Only non-zero cells set the amplitude range. For an all-zero PRPS,
                // DefaultIfEmpty leaves a single 0, so Min and Max do not throw and both are 0.
                var values = source.Prps.Cast<float>().Where(v => v != 0).DefaultIfEmpty().ToList();
                double min = values.Min(), max = values.Max();
                var pattern = new DevicePdMatrix(device.Matrix)
                {
                    Channel = source.Header.Channel,
                    IsEnabled = true,
                    MeasurementType = type,
                    Mx = source.Header.M,
                    My = AmplitudeBins,
                    MinAmp = min,
                    MaxAmp = max,
                    PDI = source.Header.PDI,
                    Q02mV = source.Header.Q02,
                    Amplitude = source.Header.Peak,
                    Freq = frequency,
                    MeasurementLenght = channel.MeasureLength,
                    TransportMatrixSource = source
                };
                // Counts are keyed by (phase bin, amplitude bin), so hits from different periods
                // in the same cell merge into one matrix item.
                var cells = new Dictionary<Tuple<int, int>, int>();
                for (int p = 0; p < source.Header.P; p++)
                {
                    for (int m = 0; m < source.Header.M; m++)
                    {
                        if (source.Prps[p, m] == 0)
                            continue;
                        // The value is scaled linearly onto bins 0..127. For example, with min 1
                        // and max 11, a value of 6 gives 0.5 × 127 = 63.5, which Math.Round takes
                        // to 64. When max equals min, every value goes to bin 0.
                        var key = Tuple.Create(m, max > min ? (int)Math.Round((source.Prps[p, m] - min) / (max - min) * (AmplitudeBins - 1)) : 0);
                        cells.TryGetValue(key, out var count);
                        cells[key] = count + 1;
                    }
                }
                pattern.Items.AddRange(cells.Select(c => new DevicePdMatrixItem { X = c.Key.Item1, Y = c.Key.Item2, Count = c.Value }));
                device.Matrix.Add(pattern);
                // These are overwritten for each matrix, so with several channels the last one's
                // frequency wins.
                device.Matrix.Frequency = frequency;
                device.Period = 1 / frequency;
            }
            // One more than the highest channel number, or 0 when no matrix gave a channel.
            device.MaxChannels = device.Values.Select(c => c.Number + 1).DefaultIfEmpty().Max();
            return device;
        }

        /// <summary>
        /// Both AE variants map to AE and UHF maps to UHF; any other data type is NotSet.
        /// </summary>
        private static MeasurementType GetMeasurementType(DALNORIOMeasurementType type)
        {
            switch (type)
            {
                case DALNORIOMeasurementType.Ae:
                case DALNORIOMeasurementType.AeUhv:
                    return MeasurementType.AE;
                case DALNORIOMeasurementType.Uhf:
                    return MeasurementType.UHF;
                default:
                    return MeasurementType.NotSet;
            }
        }
    }
}
