namespace JalvaRel.Data
{
    /// <summary>
    /// Whether a channel's measurement is switched on at the device; in a dataset header, Timer tells a measurement
    /// that the device's timer started.
    /// </summary>
    public enum MeasurementTriggerType
    {
        Disable = 0,
        Enable = 1,
        Timer = 2
    }
}
