namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Partial discharge data of a device over a time span, as a data adapter hands it to the expert kernel.
    /// </summary>
    public class FullPdInfo
    {
        /// <summary>
        /// The span holds PD datasets (not only setups).
        /// </summary>
        public bool HasPdBlocks { get; set; }

        public PdChannelCollection<IComplexPulse> PulseInfo { get; set; }

        public PdSetupInfo SetupInfo { get; set; }

        /// <summary>
        /// The blocks the data was built from, as the adapter read them.
        /// </summary>
        public object Source { get; set; }
    }
}
