using System;
using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// Time-of-flight map: counts of pulses by the time since the previous pulse (X, ms) and by
    /// amplitude (Y, V).
    /// </summary>
    public class FlyTimeMatrix
    {
        public FlyTimeMatrix(int width = 100, int height = 100, double maxFlyMs = 20.0)
        {
            Matrix = new uint[width, height];
            MinX = 0;
            MaxX = maxFlyMs;
            MinY = 0;
            MaxY = double.NaN;
        }

        public uint[,] Matrix { get; }
        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }

        /// <summary>
        /// Adds the pulses of a phase map payload[phase zone, cycle] (1..65535 scaled onto
        /// min..max, 0 = none) taken at mains frequency freq. The amplitudes are in volts when
        /// linear, else in dBµV. The Y range is fixed by the first call.
        /// </summary>
        public void Append(ushort[,] payload, double min, double max, double freq, bool linear)
        {
            var m = payload.GetLength(0);
            var p = payload.GetLength(1);
            if (m == 0 || freq <= 0) return;
            if (double.IsNaN(MaxY))
                MaxY = linear ? Math.Max(Math.Abs(min), Math.Abs(max)) : StandardUnitConverter.ConvertDBuVToMv(max) / 1000.0;
            if (MaxY <= 0) return;

            var periodMs = 1000.0 / freq;
            var pulses = new List<KeyValuePair<double, double>>();
            for (int j = 0; j < p; j++)
                for (int i = 0; i < m; i++)
                {
                    var v = payload[i, j];
                    if (v == 0) continue;
                    var amp = min + (v - 1) / 65534.0 * (max - min);
                    var volts = linear ? Math.Abs(amp) : StandardUnitConverter.ConvertDBuVToMv(amp) / 1000.0;
                    pulses.Add(new KeyValuePair<double, double>(j * periodMs + i * periodMs / m, volts));
                }

            var w = Matrix.GetLength(0);
            var h = Matrix.GetLength(1);
            for (int k = 1; k < pulses.Count; k++)
            {
                var fly = pulses[k].Key - pulses[k - 1].Key;
                var x = (int)Math.Round((fly - MinX) / (MaxX - MinX) * (w - 1));
                var y = (int)Math.Round((pulses[k].Value - MinY) / (MaxY - MinY) * (h - 1));
                if (x < 0 || x >= w) continue;
                Matrix[x, Math.Max(0, Math.Min(h - 1, y))]++;
            }
        }
    }
}
