using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data.Online
{
    /// <summary>
    /// The frames of the live 3-D PRPD waiting to be drawn, oldest first. A record that comes in parts is gathered
    /// into one frame: a first part opens a frame, the other parts join the newest one.
    /// </summary>
    public class PulseBuffer : IEnumerable<PulseBufferItem>
    {
        private readonly List<PulseBufferItem> _items = new List<PulseBufferItem>();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        /// <summary>
        /// Periods of the frame drawn now (the oldest); 0 when empty.
        /// </summary>
        public double TotalPeriods
        {
            get { lock (_items) return _items.Count == 0 ? 0 : _items[0].Periods; }
        }

        public void Add(IEnumerable<Input3D> data, double maxPeriods, bool firstPart)
        {
            lock (_items)
            {
                if (firstPart || _items.Count == 0)
                    _items.Add(new PulseBufferItem());
                var item = _items[_items.Count - 1];
                item.Pulses.AddRange(data);
                item.Periods = maxPeriods;
            }
        }

        /// <summary>
        /// The oldest frame, the one just drawn, leaves the buffer.
        /// </summary>
        public void Cleanup()
        {
            lock (_items)
            {
                if (_items.Count > 0)
                    _items.RemoveAt(0);
            }
        }

        public void ClearAll()
        {
            lock (_items)
                _items.Clear();
        }

        /// <summary>
        /// The pulses of the frame to draw (the oldest).
        /// </summary>
        internal Input3D[] Current()
        {
            lock (_items)
                return _items.Count == 0 ? new Input3D[0] : _items[0].Pulses.ToArray();
        }

        public IEnumerator<PulseBufferItem> GetEnumerator()
        {
            lock (_items)
                return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
