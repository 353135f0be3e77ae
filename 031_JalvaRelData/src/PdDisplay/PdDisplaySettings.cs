namespace JalvaRel.Data.PdDisplay
{
    /// <summary>
    /// What the PD viewer shows for the datasets of a device type: which tabs and tools have data behind them.
    /// </summary>
    public class PdDisplaySettings
    {
        /// <summary>
        /// The datasets hold single pulses (not only matrices).
        /// </summary>
        public bool ContainsPulses { get; set; } = true;

        /// <summary>
        /// The measurement settings the dataset refers to can be shown.
        /// </summary>
        public bool CanShowReferencedSettings { get; set; } = true;

        public bool CanUseCustomFilters { get; set; } = true;

        /// <summary>
        /// The viewer may show only a range of the channels (the others switched off by hand).
        /// </summary>
        public bool AllowChannelRange { get; set; }

        public bool IsTimeOfArrivalExists { get; set; } = true;

        /// <summary>
        /// Datasets without pulses hide the pulse views instead of showing them empty.
        /// </summary>
        public bool IgnoreEmptyPrpd { get; set; }

        /// <summary>
        /// The pulses carry their frequency (the pulse cloud can be shown).
        /// </summary>
        public bool IsFrequencyExists { get; set; } = true;

        /// <summary>
        /// The cable tab is shown for the pulse forms (ReflectogramNeeded) or for the channels' own reflectograms
        /// (SeparateReflectogramNeeded).
        /// </summary>
        public bool ReflectogramNeeded { get; set; } = true;

        public bool SeparateReflectogramNeeded { get; set; } = true;

        /// <summary>
        /// The view the cable tab shows the reflectograms in.
        /// </summary>
        public RfmControlType ReflectogramType { get; set; } = RfmControlType.ResultGroup;
    }
}
