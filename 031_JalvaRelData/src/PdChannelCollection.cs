using System.Collections;
using System.Collections.Generic;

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

        public IEnumerable<PdChannel<T>> Values => _channels.Values;

        public void Add(int number, PdChannel<T> channel)
        {
            _channels[number] = channel;
        }

        public bool TryGetValue(int number, out PdChannel<T> channel) => _channels.TryGetValue(number, out channel);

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

        public IEnumerator<PdChannel<T>> GetEnumerator() => _channels.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
