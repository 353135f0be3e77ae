using System;
using System.Collections.Generic;

namespace PrpsDX
{
    /// <summary>
    /// Accumulates online pulses (phase in degrees, amplitude) into a phase-resolved PD matrix.
    /// </summary>
    public class PRPDBufferOnline
    {
        private readonly object sync = new object();
        private readonly List<(double Phase, double Amplitude)> pulses = new List<(double, double)>();

        public void Add(double phase, double amplitude)
        {
            lock (this.sync)
                this.pulses.Add((phase, amplitude));
        }

        /// <summary>
        /// Counts the pulses on a grid of mx phase columns (0..360°) by my amplitude rows; row 0 is Min and row my-1 is Max.
        /// With forceZeroCenter the amplitude range is symmetric about zero. Returns null while the buffer is empty.
        /// </summary>
        public PRPDBufferData Get(int mx, int my, bool forceZeroCenter)
        {
            lock (this.sync)
            {
                if (this.pulses.Count == 0)
                    return null;

                double min = double.MaxValue, max = double.MinValue;
                foreach (var p in this.pulses)
                {
                    min = Math.Min(min, p.Amplitude);
                    max = Math.Max(max, p.Amplitude);
                }

                if (forceZeroCenter)
                {
                    max = Math.Max(Math.Abs(min), Math.Abs(max));
                    min = -max;
                }

                var data = new PRPDBufferData { MX = mx, MY = my, Min = min, Max = max, PRPD = new uint[mx, my] };
                foreach (var p in this.pulses)
                {
                    var phase = p.Phase % 360;
                    if (phase < 0)
                        phase += 360;
                    var x = Math.Min(mx - 1, (int)(phase / 360 * mx));
                    var y = max > min ? (int)Math.Round((p.Amplitude - min) / (max - min) * (my - 1)) : 0;
                    data.PRPD[x, y]++;
                }

                return data;
            }
        }
    }
}
