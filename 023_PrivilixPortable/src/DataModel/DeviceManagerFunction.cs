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
        PostProcessMeasurementBlocks
    }
}
