using System;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    public static class EnvelTools
    {
        /// <summary>
        /// The envelope of a channel's usable pulses: per phase bin the largest amplitude above the
        /// channel's lowest (dBm) or the largest absolute amplitude (HF).
        /// </summary>
        public static Envel GetEnvel(PdChannel<IComplexPulse> channel)
        {
            var pulses = channel.Where(p => p.CanUsePulse()).ToArray();
            var data = new double[Envel.Bins];
            if (pulses.Length > 0)
            {
                var floor = channel.IsHF ? 0 : pulses.Min(p => p.ActualAmplitude);
                foreach (var p in pulses)
                {
                    var bin = Bin(p.Phase);
                    data[bin] = Math.Max(data[bin], channel.IsHF ? Math.Abs(p.ActualAmplitude) : p.ActualAmplitude - floor);
                }
            }
            return new Envel(channel.Number, data);
        }

        /// <summary>
        /// The envelope of a device matrix: per phase bin the highest occupied amplitude cell above the
        /// matrix's lowest (cells count from MinAmp to MaxAmp).
        /// </summary>
        public static Envel GetEnvel(IPdMatrix matrix)
        {
            if (matrix == null || matrix.Mx <= 0 || matrix.My <= 0)
                return null;
            var data = new double[Envel.Bins];
            foreach (var item in matrix.Items.Where(i => i.Count > 0))
            {
                var bin = Bin((item.X + 0.5) * 360.0 / matrix.Mx);
                var amp = (double)item.Y / Math.Max(1, matrix.My - 1) * (matrix.MaxAmp - matrix.MinAmp);
                data[bin] = Math.Max(data[bin], amp);
            }
            return new Envel(matrix.Channel, data);
        }

        /// <summary>
        /// The envelope bin of a phase (degrees, any turn).
        /// </summary>
        internal static int Bin(double phase)
        {
            var p = (phase % 360 + 360) % 360;
            return Math.Min(Envel.Bins - 1, (int)(p / Envel.BinDegrees));
        }
    }
}
