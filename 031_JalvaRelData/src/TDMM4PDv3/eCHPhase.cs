namespace JalvaRel.Data.TDMM4PDv3
{
    /// <summary>
    /// Mains phase a TDMM4PDv3 channel is bound to, one byte in the setup block.
    /// </summary>
    public enum eCHPhase : byte
    {
        A,
        B,
        C,
        N
    }
}
