namespace JalvaRel.Server
{
    /// <summary>
    /// Ids of the device attributes (dat_device_attribute.id_attribute) that the custom protocol handlers read.
    /// </summary>
    public enum AVDeviceAttribute
    {
        IP = 2,
        Port = 3,
        CustomProtocol = 19,
        LoraDevice = 21,
        ReadTimeFromIEC = 26
    }
}
