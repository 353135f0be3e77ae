namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Amplitude scale of a pattern: dBm (UHF), amplitude (HF, volts) or energy.
    /// </summary>
    public enum PDMatrixScaleType
    {
        Decibel,
        Amplitude,
        Energy,
    }
}
