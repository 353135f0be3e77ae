using System.Collections;
using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The channels of one device dataset, keyed by channel number; enumerating it gives the
    /// channels in the order they were added.
    /// </summary>
    public class PdChannelCollection<T> : IEnumerable<PdChannel<T>>
    {
        private readonly Dictionary<int, PdChannel<T>> _channels = new Dictionary<int, PdChannel<T>>();

        /// <summary>
        /// Pulse forms stored apart from the pulses; null when the dataset has none.
        /// </summary>
        public PdWaveform Waveform { get; set; }

        public IEnumerable<PdChannel<T>> Values => _channels.Values;

        public void Add(int number, PdChannel<T> channel) => _channels.Add(number, channel);

        public bool TryGetValue(int number, out PdChannel<T> channel) => _channels.TryGetValue(number, out channel);

        public IEnumerator<PdChannel<T>> GetEnumerator() => _channels.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
