/*
 * Export contract: GetValues maps a measurement to an ExportHandlerResult, and SupportedDevices
 * lists the supported devices.
 */
using Privilix.Portable.DataModel;

namespace Privilix.Portable.Export
{
    public interface IExportHandler
    {
        ExportHandlerResult GetValues(DeviceMeasurement measurement);

        string[] SupportedDevices { get; }
    }
}
