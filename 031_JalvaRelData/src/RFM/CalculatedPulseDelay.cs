namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// A pulse found in a reflectogram: its amplitude and its delay (ns) after the main pulse, which itself came
    /// Offset ns after the record start.
    /// </summary>
    public class CalculatedPulseDelay
    {
        public double Amp { get; set; }

        public double Delay { get; set; }

        public double Offset { get; set; }

        public CalculatedPulseDelay Clone() => (CalculatedPulseDelay)MemberwiseClone();
    }
}
