using System;
using System.Collections.Generic;
using System.Linq;

namespace PrpsDX.Views
{
    /// <summary>
    /// The phase-resolved pulse sequence of an online view: the last Capacity cycles, each as Points phase bins holding
    /// the amplitude of the largest pulse in the bin. A cycle is a sine count of a device frame. Prpd is the PRPD of
    /// the cycles held.
    /// </summary>
    public class PRPSBufferOnline
    {
        private readonly object _sync = new object();
        private readonly LinkedList<float[]> _cycles = new LinkedList<float[]>();

        public PRPSBufferOnline(int capacity, int points)
        {
            Capacity = capacity;
            Points = points;
        }

        public int Capacity { get; }

        public int Points { get; }

        /// <summary>
        /// The cycle frequency (power frequency over the device's divider) and the power frequency of the last frame.
        /// </summary>
        public float CycleFrequency { get; private set; }

        public float Frequency { get; private set; }

        /// <summary>
        /// Takes the pulses of a device frame (phase in degrees), a cycle per sine count in its order; without bipolar their
        /// amplitudes count unsigned. The frame id is not kept.
        /// </summary>
        public void Append<T>(float cycleFrequency, float frequency, int frameId, IEnumerable<T> pulses, Func<T, float> amplitude, Func<T, float> phase, Func<T, int> sinCount, bool bipolar)
        {
            lock (_sync)
            {
                CycleFrequency = cycleFrequency;
                Frequency = frequency;
                foreach (var cycle in pulses.GroupBy(sinCount).OrderBy(g => g.Key))
                {
                    var bins = new float[Points];
                    foreach (var pulse in cycle)
                    {
                        var value = bipolar ? amplitude(pulse) : Math.Abs(amplitude(pulse));
                        var degrees = phase(pulse) % 360;
                        var bin = Math.Min(Points - 1, (int)((degrees < 0 ? degrees + 360 : degrees) / 360 * Points));
                        if (Math.Abs(value) > Math.Abs(bins[bin]))
                        {
                            bins[bin] = value;
                        }
                    }
                    _cycles.AddLast(bins);
                    if (_cycles.Count > Capacity)
                    {
                        _cycles.RemoveFirst();
                    }
                }
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _cycles.Clear();
            }
        }

        /// <summary>
        /// The PRPD of the cycles held: each filled bin at its middle phase.
        /// </summary>
        public PRPDBufferOnline Prpd
        {
            get
            {
                var prpd = new PRPDBufferOnline();
                lock (_sync)
                {
                    foreach (var cycle in _cycles)
                    {
                        for (int i = 0; i < Points; i++)
                        {
                            if (cycle[i] != 0)
                            {
                                prpd.Add((i + 0.5) * 360 / Points, cycle[i]);
                            }
                        }
                    }
                }
                return prpd;
            }
        }
    }
}
