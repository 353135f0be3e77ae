/*
 * Browser extension whose ParseConfig takes a root folder, the measure info and the measurement.
 */
using JalvaRel.Configuration;

namespace Privilix.Portable.DataModel
{
    public interface IConfigParser : IDeviceMeasureBrowser
    {
        void ParseConfig(DeviceFolder rootFolder, MeasureInfo info, DeviceMeasurement measurement);
    }
}
