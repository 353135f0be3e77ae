using System;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// Level figures of an electric signal given as a channel's pulses (amplitude at arrival time): the peak, the RMS,
    /// and the amplitudes of its components at the mains frequency (1 / the channel's period) and at twice it.
    /// </summary>
    public static class RmsPeakF12alculator
    {
        public class ACResult
        {
            public double Peak { get; set; }

            public double Rms { get; set; }

            public double P50 { get; set; }

            public double P100 { get; set; }
        }

        /// <summary>
        /// Null for no pulses.
        /// </summary>
        public static ACResult Calculate(PdChannel<IComplexPulse> channel)
        {
            if (channel == null || channel.Count == 0)
                return null;
            var period = channel.Owner?.Period > 0 ? channel.Owner.Period : 0.02;
            return new ACResult
            {
                Peak = channel.Max(p => Math.Abs(p.ActualAmplitude)),
                Rms = Math.Sqrt(channel.Average(p => p.ActualAmplitude * p.ActualAmplitude)),
                P50 = Component(channel, 1 / period),
                P100 = Component(channel, 2 / period)
            };
        }

        /// <summary>
        /// Amplitude of the frequency (Hz) in the samples: twice the magnitude of their mean Fourier term.
        /// </summary>
        private static double Component(PdChannel<IComplexPulse> channel, double frequency)
        {
            double re = 0, im = 0;
            foreach (var p in channel)
            {
                var angle = 2 * Math.PI * frequency * p.ActualTimeOfArrival / 1000;
                re += p.ActualAmplitude * Math.Cos(angle);
                im -= p.ActualAmplitude * Math.Sin(angle);
            }
            return 2 * Math.Sqrt(re * re + im * im) / channel.Count;
        }
    }
}
