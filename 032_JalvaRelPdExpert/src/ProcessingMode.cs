namespace JalvaRel.PdExpert
{
    /// <summary>
    /// What the expert classifies for a device: its pulses per channel (Signals, Regular) or its
    /// measured PRPD matrices (Decompose, Matrix).
    /// </summary>
    public enum ProcessingMode
    {
        Regular,
        Signals,
        Matrix,
        Decompose,
    }
}
