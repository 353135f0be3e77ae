namespace JalvaRel.IO
{
    /// <summary>
    /// A node of the device tree (a device, one of its folders or a dataset): the type of the device it belongs to and
    /// which kind of node it is.
    /// </summary>
    public interface IDeviceType
    {
        string DeviceType { get; }

        DeviceTypeOwner DeviceTypeOwner { get; }
    }
}
