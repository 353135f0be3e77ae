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
        C,

        // Phases the three-phase PRPD view places at their angle: A 0, B 120, C 240 degrees and the line voltages
        // AB 60, BC 180, CA 300 degrees.
        ChanA,
        ChanB,
        ChanC,
        ChanAb,
        ChanBc,
        ChanCa
    }
}
