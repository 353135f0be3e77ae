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
        // Pulse on demand: the channel records bursts it is triggered for (the PRPD shows them as a burst).
        POD = 2,
        Timer = 3
    }
}
