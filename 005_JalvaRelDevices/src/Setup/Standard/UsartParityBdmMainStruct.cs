namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Parity of a BDMMain RS-485 port.
    /// </summary>
    public enum UsartParityBdmMainStruct : byte
    {
        None,
        Even,
        Odd,
        Mark,
        Space,
        MultiDrop,
    }
}
