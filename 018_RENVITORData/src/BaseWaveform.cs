/*
 * Holds one block of float samples with its sampling rate, capture time and source channel;
 * ToString shows only the time and channel.
 */
namespace RENVITOR.Data
{
    public class BaseWaveform : IWaveform, IDataset
    {
        public double SamplingRate { get; set; }
        public float[] Samples { get; set; }
        public System.DateTime Time { get; set; }
        public int SourceChannel { get; set; }
        public override string ToString()
            => string.Format("{0}: Channel={1}", Time, SourceChannel);
    }
}
