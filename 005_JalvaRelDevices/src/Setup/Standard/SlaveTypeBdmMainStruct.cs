namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Type of a slave device the BDMMain polls; 0xFF (no member) marks an unset slot.
    /// </summary>
    public enum SlaveTypeBdmMainStruct : byte
    {
        TDMM3BMV2,
        TDMM4PDv3,
    }
}
