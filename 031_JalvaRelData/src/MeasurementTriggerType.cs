namespace JalvaRel.Data
{
    /// <summary>
    /// Whether a channel's measurement is switched on at the device.
    /// </summary>
    public enum MeasurementTriggerType
    {
        Disable = 0,
        Enable = 1
    }
}
