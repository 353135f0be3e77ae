namespace JalvaRel.Data
{
    /// <summary>
    /// Sound recorded on a channel: 16-bit samples at Freq samples per second.
    /// </summary>
    public class AudioSignal
    {
        public short[] Samples { get; set; }

        public double Freq { get; set; }
    }
}
