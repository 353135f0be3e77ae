namespace JalvaRel.Data.DimLoc
{
    /// <summary>
    /// What the tuner of a DimLoc frequency scan measured PD with: nothing, one frequency or a frequency range.
    /// </summary>
    public enum T_Tuner_PDMeasTypes : uint
    {
        T_Tuner_PDMeasType_NONE,
        MEAS_RANGE,
        MEAS_SCAN
    }
}
