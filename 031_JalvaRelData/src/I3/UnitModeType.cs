namespace JalvaRel.Data.I3
{
    /// <summary>
    /// The units a 3I shows its levels in (stSetup.unitMode): the device's own dB scales (None_, which Enum names as
    /// the tables do), power (mWuWdBm), dB of power (uWmWdB) or RMS.
    /// </summary>
    public enum UnitModeType : byte
    {
        None_ = 0,
        mWuWdBm = 1,
        uWmWdB = 2,
        RMS = 3,
        Enum = None_
    }
}
