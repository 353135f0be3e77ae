namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Whether a stored waveform is the raw signal or a processed one.
    /// </summary>
    public enum WaveformSource
    {
        Raw,
        Filtered
    }
}
