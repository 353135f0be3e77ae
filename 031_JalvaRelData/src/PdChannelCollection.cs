using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// A device's PD channels by number, enumerated in channel order, with the device's matrices.
    /// </summary>
    public class PdChannelCollection<T> : IPdDevice<T>, IPdDevice where T : IComplexPulse
    {
        private readonly SortedDictionary<int, PdChannel<T>> _channels = new SortedDictionary<int, PdChannel<T>>();

        public MatrixCollection Matrix { get; set; }

        /// <summary>
        /// Mains period in seconds.
        /// </summary>
        public double Period { get; set; } = 0.02;

        public CommonDataModel.AppendixCollection Appendix { get; set; }
        public CommonDataModel.TransportMatrix TransportMatrixSource { get; set; }
        public object Tag { get; set; }

        /// <summary>
        /// Number of channels of the device.
        /// </summary>
        public int MaxChannels { get; set; }

        /// <summary>
        /// How the device synchronises to the mains (0 its own sync, 1 the mains, ...).
        /// </summary>
        public int SyncType { get; set; }

        /// <summary>
        /// Phase shift of the device's synchronisation, degrees.
        /// </summary>
        public double PhaseShift { get; set; }

        public PdDataVersion Version { get; } = new PdDataVersion();

        public PdDeviceAttributes Attributes { get; } = new PdDeviceAttributes();

        /// <summary>
        /// Pulse forms stored apart from the pulses; null when the dataset has none.
        /// </summary>
        public PdWaveform Waveform { get; set; }

        public double? PhaseShiftCustom { get; set; }

        /// <summary>
        /// Sampling period of the pulse forms, ns (10 ns when the device does not say).
        /// </summary>
        public double WaveformSamplingPeriod { get; set; } = 10;

        public bool WaveformsLoaded { get; set; }

        /// <summary>
        /// Adds the channels (and matrices) of another device after the last channel here, renumbered from the
        /// next free number, and returns for each its number there (Key) and its number here (Value).
        /// </summary>
        public List<KeyValuePair<int, int>> Append(IPdDevice<T> other)
        {
            var result = new List<KeyValuePair<int, int>>();
            var next = _channels.Count == 0 ? 0 : _channels.Keys.Max() + 1;
            if (Matrix != null && Matrix.Count > 0)
                next = System.Math.Max(next, Matrix.Max(m => m.Channel) + 1);
            var numbers = other.Select(c => c.Number);
            if (other.Matrix != null)
                numbers = numbers.Concat(other.Matrix.Select(m => m.Channel));
            foreach (var number in numbers.Distinct().OrderBy(n => n))
                result.Add(new KeyValuePair<int, int>(number, next + number));
            var map = result.ToDictionary(p => p.Key, p => p.Value);
            foreach (var channel in other)
            {
                var copy = new PdChannel<T>(map[channel.Number], this)
                {
                    IsEnabled = channel.IsEnabled, IsHF = channel.IsHF, MeasurementType = channel.MeasurementType,
                    MeasureLength = channel.MeasureLength, Class = channel.Class, Sens = channel.Sens, ScaleBase = channel.ScaleBase,
                    ScaleFactor = channel.ScaleFactor, RatedVoltage = channel.RatedVoltage, MeasurementTrigger = channel.MeasurementTrigger,
                    Reflectogram = channel.Reflectogram, ChannelPhase = channel.ChannelPhase, ChannelPhaseUser = channel.ChannelPhaseUser,
                    Audio = channel.Audio
                };
                copy.AddRange(channel);
                _channels[copy.Number] = copy;
            }
            if (other.Matrix != null)
            {
                if (Matrix == null)
                    Matrix = new MatrixCollection(this);
                foreach (var matrix in other.Matrix)
                {
                    if (matrix is DevicePdMatrix device)
                        device.Channel = map[matrix.Channel];
                    Matrix.Add(matrix);
                }
            }
            return result;
        }

        public IEnumerable<PdChannel<T>> Values => _channels.Values;

        public void Add(int number, PdChannel<T> channel)
        {
            _channels[number] = channel;
        }

        public bool TryGetValue(int number, out PdChannel<T> channel) => _channels.TryGetValue(number, out channel);

        public bool ContainsKey(int number) => _channels.ContainsKey(number);

        /// <summary>
        /// The channel of the number (KeyNotFoundException when there is none).
        /// </summary>
        public PdChannel<T> this[int number] => _channels[number];

        /// <summary>
        /// Takes in the data of another dataset of the device: its channels that are missing here are added, the
        /// pulses of the others are added to the channels here (or replace them with replaceChannels); with
        /// joinMatrix its matrices are added as well.
        /// </summary>
        public void Join(IPdDevice<T> other, bool replaceChannels, bool joinMatrix)
        {
            foreach (var channel in other)
            {
                if (replaceChannels || !_channels.TryGetValue(channel.Number, out var own))
                {
                    _channels[channel.Number] = channel;
                }
                else
                {
                    own.AddRange(channel);
                }
            }
            if (joinMatrix && other.Matrix != null)
            {
                if (Matrix == null)
                    Matrix = new MatrixCollection(this);
                Matrix.AddRange(other.Matrix);
            }
        }

        /// <summary>
        /// Join of the other device's channels whose numbers are not in ignore.
        /// </summary>
        public void Join(IPdDevice<T> other, bool replaceChannels, bool joinMatrix, params int[] ignore)
        {
            var kept = new PdChannelCollection<T>();
            foreach (var channel in other.Where(c => ignore == null || !ignore.Contains(c.Number)))
                kept._channels[channel.Number] = channel;
            if (other.Matrix != null)
            {
                kept.Matrix = new MatrixCollection(kept);
                kept.Matrix.AddRange(other.Matrix.Where(m => ignore == null || !ignore.Contains(m.Channel)));
            }
            Join(kept, replaceChannels, joinMatrix);
        }

        public IEnumerator<PdChannel<T>> GetEnumerator() => _channels.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
