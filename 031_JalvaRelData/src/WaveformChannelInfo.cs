/*
 * Holds a waveform's data type code and its channel, which defaults to 0; IsShortWaveform stays
 * false until it is set.
 */
namespace JalvaRel.Data
{
    public class WaveformChannelInfo
    {
        public WaveformChannelInfo(int dataType, byte channel = 0)
        {
            DataType = dataType;
            Channel = channel;
        }

        public int DataType { get; set; }
        public byte Channel { get; set; }
        public bool IsShortWaveform { get; set; }
    }
}
