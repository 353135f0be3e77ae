namespace DALNORIO.Data
{
    /// <summary>
    /// Receives the waveforms of the readers of one waveform group (DALNORIOOnlineReader.WaveformGroup).
    /// </summary>
    public abstract class WaveformGroupHandler
    {
        public abstract void Append(DALNORIOOnlineReader reader, DALNORIOWaveformEventArgs e);
    }
}
