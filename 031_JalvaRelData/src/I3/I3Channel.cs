namespace JalvaRel.Data.I3
{
    /// <summary>
    /// An acoustic or TEV channel of an I3 measurement.
    /// </summary>
    public class I3Channel : AcousticChannel
    {
        /// <summary>
        /// The channel's measuring frequency (Hz) and its level in the channel's unit.
        /// </summary>
        public double Frequency { get; set; }

        public float Energy { get; set; }
    }
}
