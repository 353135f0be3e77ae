using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// The pulses of a set of measurements spread, channel by channel and measurement by measurement, over
    /// logarithmic bins of their frequency (0.1 to 1000 MHz) or duration (1 ns to 10 µs), the duration of each in its
    /// stored form (IComplexPulse.Duration). Append may be called from several threads.
    /// </summary>
    public class FreqAnalysis
    {
        public const int Bins = 100;

        private readonly object _lock = new object();
        private readonly double _logMin;
        private readonly double _logMax;

        public FreqAnalysis(FreqAnalysisType type, FreqAnalysisSource source)
        {
            Type = type;
            Source = source;
            if (type == FreqAnalysisType.Frequency)
            {
                _logMin = -1;
                _logMax = 3;
                TimeSelector = p => p.Duration > 0 ? 1000.0 / p.Duration : 0;
            }
            else
            {
                _logMin = 0;
                _logMax = 4;
                TimeSelector = p => p.Duration;
            }
        }

        public FreqAnalysisType Type { get; }

        public FreqAnalysisSource Source { get; }

        /// <summary>
        /// The analysed value of a pulse (MHz or ns).
        /// </summary>
        public Func<IComplexPulse, double> TimeSelector { get; }

        public Dictionary<int, FreqAnalysisResultCollection> Result { get; } = new Dictionary<int, FreqAnalysisResultCollection>();

        /// <summary>
        /// The bin position (0..Bins) of a value.
        /// </summary>
        public double Convert(double value)
        {
            return (Math.Log10(value) - _logMin) / (_logMax - _logMin) * Bins;
        }

        /// <summary>
        /// The value at a bin position.
        /// </summary>
        public double ConvertBack(double position)
        {
            return Math.Pow(10, _logMin + position / Bins * (_logMax - _logMin));
        }

        /// <summary>
        /// Adds a measurement: each enabled channel's usable pulses by bin.
        /// </summary>
        public void Append(IPdDevice<IComplexPulse> device, DateTime time)
        {
            foreach (var channel in device.Where(c => c.IsEnabled))
            {
                var values = new double[Bins];
                foreach (var pulse in channel.Where(p => p.CanUsePulse()))
                {
                    var value = TimeSelector(pulse);
                    if (!(value > 0))
                        continue;
                    var bin = (int)Convert(value);
                    if (bin < 0 || bin >= Bins)
                        continue;
                    var amplitude = Math.Abs(pulse.ActualAmplitude);
                    switch (Source)
                    {
                        case FreqAnalysisSource.Apparent:
                            values[bin] = Math.Max(values[bin], amplitude);
                            break;
                        case FreqAnalysisSource.Energy:
                            values[bin] += amplitude * amplitude;
                            break;
                        default:
                            values[bin]++;
                            break;
                    }
                }
                lock (_lock)
                {
                    if (!Result.TryGetValue(channel.Number, out var collection))
                        Result.Add(channel.Number, collection = new FreqAnalysisResultCollection());
                    collection.Items.Add(new FreqAnalysisResult { Time = time, Values = values });
                }
            }
        }
    }
}
