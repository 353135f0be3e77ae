namespace JalvaRel.Data
{
    /// <summary>
<<<<<<< HEAD
    /// Detection thresholds of a matrix: amplitude, amplitude for floating discharges, pulse count.
=======
    /// Detection thresholds that come with a measured matrix (from the device's own settings):
    /// amplitude, an extra amplitude level, and a pulse count.
>>>>>>> main
    /// </summary>
    public class ExpertThreshold
    {
        public double Amp { get; set; }
        public double AmpExtra { get; set; }
        public int Count { get; set; }
    }
}
