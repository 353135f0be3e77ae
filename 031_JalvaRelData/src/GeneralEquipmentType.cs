namespace JalvaRel.Data
{
    /// <summary>
    /// Kind of the monitored equipment.
    /// </summary>
    public enum GeneralEquipmentType
    {
        Unknown = 0,
        PowerTransformer,
        Cable,
        GIS,
        Engine,
        OverheadPowerLines,
        PulseSource,
        Any,
        None = Unknown,
        UNKNOWN = Unknown,
        Undefined = Unknown,
    }
}
