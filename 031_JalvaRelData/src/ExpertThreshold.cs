namespace JalvaRel.Data
{
    /// <summary>
    /// Detection thresholds of a matrix: amplitude, amplitude for floating discharges, pulse count.
    /// </summary>
    public class ExpertThreshold
    {
        public double Amp { get; set; }
        public double AmpExtra { get; set; }
        public int Count { get; set; }
    }
}
