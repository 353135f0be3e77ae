using System.Collections;
using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A device's PD channels by number, enumerated in channel order, with the device's matrices.
    /// </summary>
    public class PdChannelCollection<T> : IPdDevice<T> where T : IComplexPulse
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
        /// Pulse forms stored apart from the pulses; null when the dataset has none.
        /// </summary>
        public PdWaveform Waveform { get; set; }

        public IEnumerable<PdChannel<T>> Values => _channels.Values;

        public void Add(int number, PdChannel<T> channel)
        {
            _channels[number] = channel;
        }

        public bool TryGetValue(int number, out PdChannel<T> channel) => _channels.TryGetValue(number, out channel);

        public IEnumerator<PdChannel<T>> GetEnumerator() => _channels.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
