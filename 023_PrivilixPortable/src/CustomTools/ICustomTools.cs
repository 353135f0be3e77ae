/*
 * Contract for a titled tool tied to a device type; three CanApplyTo flags say whether it applies
 * to a device, folder or measure, and the Execute methods run it on a device, a folder, one
 * measure or a range of measures, each with a context.
 */
using Privilix.Portable.DataModel;
using System.Collections.Generic;

namespace Privilix.Portable.CustomTools
{
    public interface ICustomTools
    {
        string Title { get; }

        string DeviceType { get; }

        bool CanApplyToDevice { get; }

        bool CanApplyToFolder { get; }

        bool CanApplyToMeasure { get; }

        void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context);

        void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context);

        void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context);

        void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context);
    }
}
