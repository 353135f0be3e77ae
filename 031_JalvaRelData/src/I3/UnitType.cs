namespace JalvaRel.Data.I3
{
    /// <summary>
    /// The unit of a 3I channel's level.
    /// </summary>
    public enum UnitType
    {
        dBm,
        dBmV,
        dBuV,
        mW,
        uW,
        Quantity
    }
}
