namespace JalvaRel.IO.F73
{
    /// <summary>
    /// A reader whose device reads one group of its channels at a time.
    /// </summary>
    public interface IMonitoringDataReaderGroup
    {
        /// <summary>
        /// The device's groups; null when it has none.
        /// </summary>
        DataReaderGroupCollection CurrentGroupSettings { get; }

        void SetGroupId(int id);
    }
}
