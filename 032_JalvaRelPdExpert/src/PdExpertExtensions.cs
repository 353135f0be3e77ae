using System;

namespace JalvaRel.PdExpert
{
    public static class PdExpertExtensions
    {
        /// <summary>
        /// dBm to watts: 30 dBm gives 1 W.
        /// </summary>
        public static double FromDbmsPwr(this double ampInDbm) => Math.Pow(10, ampInDbm / 10) / 1000;

        /// <summary>
        /// dBm to RMS volts across 50 ohms: 30 dBm gives sqrt(50 * 1), about 7.07 V.
        /// </summary>
        public static double FromDbmsVolts(this double ampInDbm) => Math.Sqrt(50 * FromDbmsPwr(ampInDbm));
    
        /// <summary>
        /// Power of the pulses as PDMatrix.GetPower counts it: the amplitudes summed, dBm ones as volts.
        /// </summary>
        public static double Power(this System.Collections.Generic.IEnumerable<JalvaRel.Data.IComplexPulse> pulses)
        {
            double power = 0;
            foreach (var pulse in pulses)
                power += pulse.Owner != null && pulse.Owner.IsHF ? pulse.ActualAmplitude : pulse.ActualAmplitude.FromDbmsVolts();
            return power;
        }
}
}
