using System;
using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// One shape group of a FixedPulseGroupDivider: how many pulses joined it and the average of the latest
    /// ACCCOUNT of them (the latest alone while ACCCOUNT is 0 or 1).
    /// </summary>
    public class FixedPulseGroup
    {
        /// <summary>
        /// How many of the latest pulses every group averages (shared by all groups).
        /// </summary>
        public static int ACCCOUNT = 1;

        private readonly Queue<double[]> _latest = new Queue<double[]>();

        internal FixedPulseGroup(FixedPulseGroupDivider parent, int id)
        {
            Parent = parent;
            Id = id;
        }

        public FixedPulseGroupDivider Parent { get; }
        public int Id { get; }
        public int Count { get; private set; }

        /// <summary>
        /// Sampling period of the pulses (that of the divider).
        /// </summary>
        public double Dt => Parent.Dt;

        internal void Add(double[] pulse)
        {
            lock (_latest)
            {
                _latest.Enqueue(pulse);
                while (_latest.Count > Math.Max(1, ACCCOUNT))
                    _latest.Dequeue();
                Count++;
            }
        }

        /// <summary>
        /// The average of the group's latest pulses over their common length; null before the first pulse.
        /// </summary>
        public double[] Back()
        {
            lock (_latest)
                return _latest.Count == 0 ? null : FixedPulseGroupDivider.Mean(_latest);
        }
    }
}
