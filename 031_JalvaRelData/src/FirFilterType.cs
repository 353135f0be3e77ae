namespace JalvaRel.Data
{
    /// <summary>
    /// FIR filter kinds that FirCoefficients designs; None passes the signal unfiltered.
    /// </summary>
    public enum FirFilterType
    {
        None = 0,
        LowPass = 1,
        HighPass = 2,
        BandPass = 3,
        BandStop = 4,
    }
}
