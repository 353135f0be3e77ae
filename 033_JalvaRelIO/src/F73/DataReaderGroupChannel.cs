namespace JalvaRel.IO.F73
{
    /// <summary>
    /// A channel of a DataReaderGroup; a filter channel feeds the noise filter of the others rather than PD data.
    /// </summary>
    public class DataReaderGroupChannel
    {
        public uint Channel { get; set; }

        public bool IsFilterChannel { get; set; }
    }
}
