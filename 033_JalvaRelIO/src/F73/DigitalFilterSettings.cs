namespace JalvaRel.IO.F73
{
    /// <summary>
    /// The FIR filter of a device channel: cutoffs F1, F2 (Hz), kind, and the fixed-point taps (the half of the
    /// symmetric filter up to its centre, 16 bit each) with their gain exponent DCGain.
    /// </summary>
    public class DigitalFilterSettings
    {
        public ushort Channel { get; set; }

        public double F1 { get; set; }

        public double F2 { get; set; }

        public JalvaRel.Data.FirFilterType FilterType { get; set; }

        public ushort DCGain { get; set; }

        public ushort[] Taps { get; set; }
    }
}
