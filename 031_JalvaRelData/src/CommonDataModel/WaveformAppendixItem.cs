namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// One recorded waveform: its header and its samples as 4-byte floats.
    /// </summary>
    public class WaveformAppendixItem
    {
        public WaveformAppendixHeader Header { get; set; } = new WaveformAppendixHeader();
        public byte[] Payload { get; set; }
    }
}
