using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The power-weighted centre of a set of PD points: phase (degrees) and amplitude, and the share of
    /// their power within ±15° of that phase (P15, percent).
    /// </summary>
    public class PowerCenter
    {
        public double Phase { get; set; } = double.NaN;

        public double ActualAmpValue { get; set; } = double.NaN;

        public double PowerInRange { get; set; }

        /// <summary>
        /// Points are (phase, amplitude, energy). The phase centre is the circular mean, so a set
        /// around 0° does not average to 180°. No energy gives NaN.
        /// </summary>
        internal static PowerCenter Calculate(IList<(double phase, double amp, double energy)> points)
        {
            var result = new PowerCenter();
            var total = points.Sum(p => p.energy);
            if (total <= 0)
                return result;
            var x = points.Sum(p => p.energy * Math.Cos(p.phase * Math.PI / 180));
            var y = points.Sum(p => p.energy * Math.Sin(p.phase * Math.PI / 180));
            result.Phase = (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
            result.ActualAmpValue = points.Sum(p => p.energy * p.amp) / total;
            var near = points.Where(p => Math.Abs(((p.phase - result.Phase) % 360 + 540) % 360 - 180) <= 15).Sum(p => p.energy);
            result.PowerInRange = 100 * near / total;
            return result;
        }

        public string ToShortString() => $"{Phase:0.0}°, {ActualAmpValue:0.###}";

        public override string ToString() => $"{ToShortString()} ({PowerInRange:0.#}%)";
    }
}
