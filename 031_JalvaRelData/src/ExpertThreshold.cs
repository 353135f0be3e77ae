namespace JalvaRel.Data
{
    /// <summary>
    /// Detection thresholds that come with a measured matrix (from the device's own settings):
    /// amplitude, an extra amplitude level, and a pulse count.
    /// </summary>
    public class ExpertThreshold
    {
        public double Amp { get; set; }
        public double AmpExtra { get; set; }
        public int Count { get; set; }
    }
}
