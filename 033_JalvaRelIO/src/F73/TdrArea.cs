namespace JalvaRel.IO.F73
{
    /// <summary>
    /// A TDR trigger area: a pulse in the amplitude range (V) and phase range (degrees) starts a TDR record; with
    /// IgnorePhase any phase does.
    /// </summary>
    public class TdrArea
    {
        public double MinAmp { get; set; }

        public double MaxAmp { get; set; }

        public double MinPhase { get; set; }

        public double MaxPhase { get; set; }

        public bool IgnorePhase { get; set; }
    }
}
