namespace JalvaRel.Data
{
    /// <summary>
    /// Mains phase of a channel; A, B and C lag each other by 120 degrees.
    /// </summary>
    public enum ChannelPhase
    {
        NotDefine,
        A,
        B,
        C
    }
}
