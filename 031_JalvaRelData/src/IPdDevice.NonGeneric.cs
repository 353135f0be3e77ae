namespace JalvaRel.Data
{
    /// <summary>
    /// What the PD data of any device tells without its pulse type: how the device synchronises to the mains (datasets
    /// of different sync types cannot be compared in time).
    /// </summary>
    public interface IPdDevice
    {
        int SyncType { get; }

        MatrixCollection Matrix { get; }

        /// <summary>
        /// Mains period in seconds.
        /// </summary>
        double Period { get; }

        /// <summary>
        /// Pulse forms stored apart from the pulses; null when the dataset has none.
        /// </summary>
        PdWaveform Waveform { get; set; }
    }
}
