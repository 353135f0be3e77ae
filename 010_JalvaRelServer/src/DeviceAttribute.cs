namespace JalvaRel.Server
{
    /// <summary>
    /// Ids of the device attributes (dat_device_attribute.id_attribute) that tell how a device is reached and polled.
    /// </summary>
    public enum DeviceAttribute
    {
        TCPIP = 2,
        TCPPort = 3,
        COMPort = 5,
        ClockSyncDisabled = 16,
        ClockSyncSource = 17,
        IgnoreSignalSave = 20,
        BLEAdress = 23,
        BLEGW = 24
    }
}
