namespace JalvaRel.Data
{
    /// <summary>
    /// How a device's pulse times are synchronised with other devices': by the marker all of them receive (the
    /// GIS-DM datasets' sync type 1), or as the device that sends the sync. Only devices with the same kind compare
    /// arrival times; a sending device does not take part in location between devices.
    /// </summary>
    public enum InterdeviceSync
    {
        Marker = 1,
        E_Send = 2,
    }
}
