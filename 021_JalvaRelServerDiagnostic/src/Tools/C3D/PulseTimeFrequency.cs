using System;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// Equivalent time length and bandwidth of a pulse waveform (the T-F map of PD pulse
    /// separation), over its samples s(t) at the device's waveform sampling period (ns; 10 when
    /// the pulse has no owner chain): with the energy weights s², t0 is the weighted mean time,
    /// T (ns) the weighted spread of t around t0, and F (MHz) = sqrt(Σ s'² / Σ s²) / 2π with s'
    /// the sample differences per ns.
    /// </summary>
    internal static class PulseTimeFrequency
    {
        public static bool TryGet(IComplexPulse pulse, out double t, out double f)
        {
            t = f = double.NaN;
            var points = (pulse as IPulseSource)?.Points;
            if (points == null || points.Count < 3)
                return false;
            var dt = pulse.Owner?.Owner?.WaveformSamplingPeriod ?? 10d;
            var s = points.Select(p => (double)p.Y).ToArray();
            var energy = s.Sum(v => v * v);
            if (energy <= 0 || dt <= 0)
                return false;
            double t0 = 0;
            for (int i = 0; i < s.Length; i++)
                t0 += i * dt * s[i] * s[i];
            t0 /= energy;
            double spread = 0, derivative = 0;
            for (int i = 0; i < s.Length; i++)
            {
                spread += (i * dt - t0) * (i * dt - t0) * s[i] * s[i];
                if (i > 0)
                    derivative += (s[i] - s[i - 1]) * (s[i] - s[i - 1]) / (dt * dt);
            }
            t = Math.Sqrt(spread / energy);
            f = Math.Sqrt(derivative / energy) / (2 * Math.PI) * 1000;
            return true;
        }
    }
}
