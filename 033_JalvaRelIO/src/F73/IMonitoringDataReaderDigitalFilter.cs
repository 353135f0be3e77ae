namespace JalvaRel.IO.F73
{
    /// <summary>
    /// A reader whose device runs a FIR filter per channel.
    /// </summary>
    public interface IMonitoringDataReaderDigitalFilter
    {
        /// <summary>
        /// The filter the device runs on the channel; null when it has none stored.
        /// </summary>
        DigitalFilterSettings LoadFilter(int channel);

        bool ApplyFilter(DigitalFilterSettings settings);
    }
}
