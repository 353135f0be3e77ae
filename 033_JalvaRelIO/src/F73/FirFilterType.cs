namespace JalvaRel.IO.F73
{
    /// <summary>
    /// FIR filter kinds a channel of a function-73 device can run.
    /// </summary>
    public enum FirFilterType
    {
        Lowpass,
        Bandstop,
        Bandpass,
        Notch
    }
}
