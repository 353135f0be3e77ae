namespace JalvaRel.Server.Decimation
{
    /// <summary>
    /// Decimation configuration
    /// </summary>
    public class DecimationConfig
    {
        /// <summary>
        /// Get/set time (in days) to keep information unmodified (180 is by default)
        /// </summary>
        public int KeepIntactDays { get; set; } = 180;
        /// <summary>
        /// Dataset per day.
        /// </summary>
        public uint DataetsPerDay { get; set; } = 3;
    }
}
