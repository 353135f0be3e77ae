namespace JalvaRel.Data
{
    /// <summary>
    /// A pulse form to show the spectrum of: its samples (times AmpFactor in the unit YAxisUnits names), taken every
    /// Dt ns.
    /// </summary>
    public class SpectrumModel
    {
        public double[] Waveform { get; set; }

        public double Dt { get; set; } = 25;

        public double AmpFactor { get; set; } = 1;

        public string YAxisUnits { get; set; }
    }
}
