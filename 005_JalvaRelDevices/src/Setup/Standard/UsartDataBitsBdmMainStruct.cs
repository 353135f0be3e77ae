namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Data bits of a BDMMain RS-485 port.
    /// </summary>
    public enum UsartDataBitsBdmMainStruct : byte
    {
        Bits8,
        Bits9,
    }
}
