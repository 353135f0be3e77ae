namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Optional functions of a device manager, checked with SupportsDeviceManagerFunction.
    /// </summary>
    public enum DeviceManagerFunction
    {
        SyncFolders,

        /// <summary>
        /// Корректировка измерений.
        /// </summary>
        PostProcessMeasurementBlocks,

        /// <summary>
        /// The manager picks the folder a measurement is saved in (the DIMLOC browser names it).
        /// </summary>
        GetFolder
    }
}
