namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Mains phase a temperature sensor sits on.
    /// </summary>
    public enum PhaseEnumBdmMainStruct : byte
    {
        A,
        B,
        C,
    }
}
