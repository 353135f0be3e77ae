using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// Flight-time map of acoustic pulses: for each pulse the time since the pulse before it (X,
    /// ns) against its amplitude (Y), counted into a Size by Size grid over MinX..MaxX and
    /// MinY..MaxY.
    /// </summary>
    public class FlyTimeMatrix
    {
        public const int Size = 128;
        const double NsPerMs = 1e6;

        private readonly List<Tuple<double, double>> _points = new List<Tuple<double, double>>();

        public int[,] Matrix { get; private set; } = new int[Size, Size];
        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }
        /// <summary>
        /// True when Y is in dBuV and has to be converted to mV for display or export.
        /// </summary>
        public bool AmpConvertion { get; set; }

        /// <summary>
        /// Adds the usable pulses of a channel, in order of arrival, and rebuilds the grid.
        /// </summary>
        public void Append(IEnumerable<IComplexPulse> pulses)
        {
            var ordered = pulses.Where(p => p.CanUsePulse()).OrderBy(p => p.ActualTimeOfArrival).ToArray();
            for (var i = 1; i < ordered.Length; i++)
                _points.Add(Tuple.Create((ordered[i].ActualTimeOfArrival - ordered[i - 1].ActualTimeOfArrival) * NsPerMs, ordered[i].ActualAmplitude));
            Rebuild();
        }

        /// <summary>
        /// Adds the pulses of a phase map payload[phase zone, period] (codes 1..65535 over
        /// min..max, 0 = none) taken at mains frequency freq, in order of arrival, and rebuilds the
        /// grid. Linear amplitudes (bipolar volts) count by magnitude; others are dBuV.
        /// </summary>
        public void Append(ushort[,] payload, double min, double max, double freq, bool linear)
        {
            var m = payload.GetLength(0);
            var p = payload.GetLength(1);
            if (m == 0 || freq <= 0) return;
            AmpConvertion = !linear;
            var periodMs = 1000.0 / freq;
            double last = double.NaN;
            for (int j = 0; j < p; j++)
                for (int i = 0; i < m; i++)
                {
                    var v = payload[i, j];
                    if (v == 0) continue;
                    var amp = min + (v - 1) / 65534.0 * (max - min);
                    var time = j * periodMs + i * periodMs / m;
                    if (!double.IsNaN(last))
                        _points.Add(Tuple.Create((time - last) * NsPerMs, linear ? Math.Abs(amp) : amp));
                    last = time;
                }
            Rebuild();
        }

        private void Rebuild()
        {
            Matrix = new int[Size, Size];
            if (_points.Count == 0)
                return;
            MinX = _points.Min(p => p.Item1);
            MaxX = _points.Max(p => p.Item1);
            MinY = _points.Min(p => p.Item2);
            MaxY = _points.Max(p => p.Item2);
            foreach (var p in _points)
                Matrix[Cell(p.Item1, MinX, MaxX), Cell(p.Item2, MinY, MaxY)]++;
        }

        private static int Cell(double value, double min, double max)
        {
            return max > min ? (int)Math.Round((value - min) / (max - min) * (Size - 1)) : 0;
        }
    }
}
