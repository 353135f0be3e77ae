namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// What a frequency analysis gives each bin: the pulses in it (Count), their largest amplitude (Apparent) or the
    /// sum of their squared amplitudes (Energy).
    /// </summary>
    public enum FreqAnalysisSource
    {
        Count,
        Apparent,
        Energy
    }
}
