namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// What a frequency analysis spreads the pulses over: their equivalent frequency (MHz, 1 / duration) or their
    /// duration (ns).
    /// </summary>
    public enum FreqAnalysisType
    {
        Frequency,
        Duration
    }
}
