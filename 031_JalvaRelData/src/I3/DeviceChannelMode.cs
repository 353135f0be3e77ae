namespace JalvaRel.Data.I3
{
    /// <summary>
    /// The channel mode of a 3I (stSetup.channelMode): one acoustic sensor (Light), acoustic with the external one
    /// (SAKU), one TEV sensor (Tev), TEV with the external one (TASKU), an RF current transformer (RFCT), or the RF
    /// PRPD modes. A 3I route point keeps it less one (0 acoustic, 1 TEV).
    /// </summary>
    public enum DeviceChannelMode : byte
    {
        Light = 1,
        Tev = 2,
        SAKU = 3,
        TASKU = 4,
        RFCT = 5,
        RF1 = 6,
        RF16 = 7
    }
}
