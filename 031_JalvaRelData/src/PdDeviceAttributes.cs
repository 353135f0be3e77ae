namespace JalvaRel.Data
{
    /// <summary>
    /// Where a device's PD data came from.
    /// </summary>
    public class PdDeviceAttributes
    {
        public long DeviceId { get; set; }

        /// <summary>
        /// The PRPD of the dataset is acoustic (no electric pulses behind it).
        /// </summary>
        public bool IsAcousticPrpd { get; set; }

        /// <summary>
        /// The device's amplitudes span decades: a logarithmic amplitude scale may be offered.
        /// </summary>
        public bool PreferLogarithmicScale { get; set; }
    }
}
