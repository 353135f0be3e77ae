namespace JalvaRel.Configuration
{
    /// <summary>
    /// The identity a device id setter writes into a device (see stDeviceIDSetup).
    /// </summary>
    public class DeviceIdInfo
    {
    }
}
