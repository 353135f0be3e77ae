namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// The sensor kind of a GIS-DM channel (stChPDParameters.PDSource): HF (0) or UHF.
    /// </summary>
    public enum PDSourceTypes : byte
    {
        HF = 0,
        UHF = 1
    }
}
