namespace JalvaRel.PdExpert
{
    /// <summary>
    /// How a domain's pattern was made: taken as it is from a device matrix (none), counted from
    /// pulses (Normal), or converted from the channel's device matrix (Channel).
    /// </summary>
    public enum MatricConversionType
    {
        none,
        Normal,
        Channel,
    }
}
