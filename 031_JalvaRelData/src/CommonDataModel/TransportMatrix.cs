namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// A phase-resolved matrix as a device transports it.
    /// </summary>
    public class TransportMatrix
    {
        /// <summary>
        /// Amplitudes, one row per mains period and one column per phase bin over 0..360.
        /// </summary>
        public float[,] Prps { get; set; }
    }
}
