namespace JalvaRel.Data
{
    /// <summary>
    /// Kinds of a measurement's raw data records (RawDataItem.Type) that the browsers look up by name. Type 0 is the
    /// record that opens a measurement (the device header); the LM6/ADM9 cycles follow as types above 1.
    /// </summary>
    public enum RawDataType
    {
        Header = 0
    }

    /// <summary>
    /// Raw data record kinds as plain numbers, for comparing with RawDataItem.Type directly.
    /// </summary>
    public static class RawDataTypes
    {
        /// <summary>
        /// The DiLin reflectometer record: it starts with its own header (TReflect_Ice) and carries the waveforms
        /// after it, so it is the measurement's opening record.
        /// </summary>
        public const int DLinWave = (int)RawDataType.Header;
    }
}
