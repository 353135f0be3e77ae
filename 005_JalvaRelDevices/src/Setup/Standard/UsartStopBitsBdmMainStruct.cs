namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Stop bits of a BDMMain RS-485 port.
    /// </summary>
    public enum UsartStopBitsBdmMainStruct : byte
    {
        One,
        OneAndHalf,
        Two,
    }
}
