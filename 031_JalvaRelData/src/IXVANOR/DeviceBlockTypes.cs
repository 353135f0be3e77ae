namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// Block types of an IXVANOR-class (GIS-DM family) dataset: the header (stParameters), the pulse blocks, the
    /// pulses-per-second tables of the HF and of the UHF channels (the UHF one kept as the continuous matrix), and the
    /// text settings blocks, which start above the 16-bit block types as every device's settings do.
    /// </summary>
    public enum DeviceBlockTypes
    {
        Header = 0,
        MeasureData = 1,
        PpsHF = 2,
        PpsUHF = 4,
        Text_SNTP = 65536
    }
}
