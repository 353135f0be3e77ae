namespace JalvaRel.Data.I3
{
    /// <summary>
    /// What a 3I channel measures: acoustic (SA internal, SE external sensor), TEV (TA internal, TE external), RF
    /// (RFCT), or nothing. GUV, UP and RFCT name the acoustic, TEV and RF kinds as the reports' tables do.
    /// </summary>
    public enum ChannelModeType : byte
    {
        None = 0,
        SA = 1,
        SE = 2,
        TA = 3,
        TE = 4,
        RF = 5,
        GUV = SA,
        UP = TA,
        RFCT = RF
    }
}
