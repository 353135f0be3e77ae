namespace JalvaRel.Data
{
    /// <summary>
    /// One RFM trace: its samples, the mains period it was caught in (Sin), the phase of its trigger (degrees) and
    /// the amplitude taken as its own.
    /// </summary>
    public class RfmPackage
    {
        public int Sin { get; set; }

        public float Phase { get; set; }

        public RfmPoint[] Points { get; set; }

        public float Amp { get; set; }
    }
}
