namespace JalvaRel.Data.AR700
{
    /// <summary>
    /// What an AR700 measured: the HF (electric) PD, the acoustic channels, or both (Full).
    /// </summary>
    public enum AR700MeasureType : byte
    {
        HF = 0,
        Acoustyc = 1,
        Full = 2
    }
}
