using System;
using System.Linq;

namespace PDUnit.Communication.Controller
{
    public static class PhaseControllerTools
    {
        /// <summary>
        /// Adds a block of cycles and updates the shift (degrees that bring the pattern back to
        /// where it was first seen) and, once HistoryLength readings are in, the corrected sync
        /// frequency. An empty block changes nothing.
        /// </summary>
        public static void CalculatePhase<T>(PhaseController<T> controller, T data, float frequency, float fixedFreq,
            ref float settingsFreq, ref float currentShift)
        {
            var adapter = controller.Adapter;
            lock (controller)
            {
                adapter.Append(data, controller.LocalData, frequency);
                var phase = MeanPhase(controller.LocalData, adapter.MP, adapter.MC);
                if (double.IsNaN(phase)) return;

                var history = controller.History;
                if (history.Count > 0)
                {
                    // The pattern is folded onto 0..180 degrees, so readings are unwrapped with that period.
                    var last = history[history.Count - 1].Value;
                    while (phase - last > 90) phase -= 180;
                    while (phase - last < -90) phase += 180;
                }
                else if (double.IsNaN(controller.ReferencePhase))
                {
                    controller.ReferencePhase = phase;
                }

                history.Add(new System.Collections.Generic.KeyValuePair<double, double>(controller.Clock.Elapsed.TotalSeconds, phase));
                while (history.Count > controller.HistoryLength) history.RemoveAt(0);

                currentShift = (float)((((controller.ReferencePhase - phase) % 360) + 360) % 360);

                if (history.Count >= controller.HistoryLength && history.Count > 1)
                {
                    var slope = Slope(history);
                    if (double.IsNaN(slope)) return;
                    // A drift of s degrees a second means the sync runs s / 360 Hz faster than the mains.
                    var current = float.IsNaN(settingsFreq) ? fixedFreq : settingsFreq;
                    settingsFreq = (float)Math.Round(current - controller.Gain * slope / 360.0, 3);
                }
            }
        }

        /// <summary>
        /// Amplitude-weighted circular mean of the phase map, in degrees 0..180; NaN when empty.
        /// </summary>
        internal static double MeanPhase(float[,] localData, int mp, int mc)
        {
            double s = 0, c = 0, w = 0;
            var binWidth = 180.0 / mp;
            for (int p = 0; p < mp; p++)
            {
                var angle = (p + 0.5) * binWidth * 2 * Math.PI / 180.0;
                for (int k = 0; k < mc; k++)
                {
                    var v = localData[p, k];
                    if (float.IsNaN(v) || v <= 0) continue;
                    s += v * Math.Sin(angle);
                    c += v * Math.Cos(angle);
                    w += v;
                }
            }
            if (w <= 0 || (s == 0 && c == 0)) return double.NaN;
            var mean = Math.Atan2(s, c) * 180.0 / Math.PI / 2.0;
            return mean < 0 ? mean + 180 : mean;
        }

        private static double Slope(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, double>> points)
        {
            var mx = points.Average(p => p.Key);
            var my = points.Average(p => p.Value);
            double sxy = 0, sxx = 0;
            foreach (var p in points)
            {
                sxy += (p.Key - mx) * (p.Value - my);
                sxx += (p.Key - mx) * (p.Key - mx);
            }
            return sxx <= 0 ? double.NaN : sxy / sxx;
        }
    }
}
