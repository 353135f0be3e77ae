namespace JalvaRel.Data
{
    /// <summary>
    /// Block types that every device's datasets share: blocks from DeviceSpecificSettings on hold the device's
    /// settings (its configuration), not a measurement.
    /// </summary>
    public enum InterfaceBlockType
    {
        DeviceSpecificSettings = 65535
    }
}
