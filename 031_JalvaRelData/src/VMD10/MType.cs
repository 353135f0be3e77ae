namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// The kind of a VMD-10 measurement (stRegParameters.MeasurementType): electric (short or long), the dielectric
    /// ones (common, relative, capacitance, resistance) or PD (5).
    /// </summary>
    public enum MType : byte
    {
        Electric = 0,
        ElectricLong = 1,
        CommonDielectric = 2,
        C = 3,
        R = 4,
        PD = 5,
        Rel = 6
    }
}
