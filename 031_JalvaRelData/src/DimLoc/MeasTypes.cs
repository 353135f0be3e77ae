namespace JalvaRel.Data.DimLoc
{
    /// <summary>
    /// What a DIMLOC measurement is (stParameters.MeasType).
    /// </summary>
    public enum MeasTypes : byte
    {
        HFPD = 0,
        UHFPD = 1,
        HFUHFPD = 2,
        UHFPD_2 = 3,
        Acoustic = 4,
        Hearing = 5,
        FreqScan = 6
    }
}
