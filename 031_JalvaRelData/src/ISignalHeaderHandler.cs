namespace JalvaRel.Data
{
    /// <summary>
    /// Reads the header block of one device type's datasets.
    /// </summary>
    public interface ISignalHeaderHandler
    {
        string Type { get; }

        /// <summary>
        /// Null when the header cannot be read.
        /// </summary>
        SignalHeaderData GetHeaderData(byte[] header);
    }
}
