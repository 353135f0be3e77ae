namespace JalvaRel.IO
{
    /// <summary>
    /// The kind of device tree node an IDeviceType is. The names of the tree classes (PortableDevice, DeviceFolder,
    /// MeasureInfo, Msrm) are the same three values.
    /// </summary>
    public enum DeviceTypeOwner
    {
        Device,
        Folder,
        Measure,
        PortableDevice = Device,
        DeviceFolder = Folder,
        MeasureInfo = Measure,
        Msrm = Measure
    }
}
