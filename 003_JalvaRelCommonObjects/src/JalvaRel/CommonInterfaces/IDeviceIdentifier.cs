namespace JalvaRel.CommonInterfaces
{
    /// <summary>
    /// An object that belongs to one device, named by the device's unique number.
    /// </summary>
    public interface IDeviceIdentifier
    {
        long DeviceUniqueNumber { get; }
    }
}
