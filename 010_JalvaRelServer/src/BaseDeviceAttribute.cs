namespace JalvaRel.Server
{
    /// <summary>
    /// Ids of the device attributes (dat_device_attribute.id_attribute) that tell where a device behind a gateway is
    /// reached: the gateway's address and port and the device's id there.
    /// </summary>
    public enum BaseDeviceAttribute : uint
    {
        Ip = 2,
        Port = 3,
        ConnectionDeviceId = 21,
        /// <summary>
        /// The application key on an MQTT broker (RENVITOR-DATMQTT); no file gives its id, it takes 18.
        /// </summary>
        AppKey = 18
    }
}
