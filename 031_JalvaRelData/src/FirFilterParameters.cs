namespace JalvaRel.Data
{
    /// <summary>
    /// FIR filter state reported by a waveform controller.
    /// </summary>
    public class FirFilterParameters
    {
    }
}
