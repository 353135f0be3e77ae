/*
 * Opens the threshold settings window for a folder of a 3I device. Unlike the 3I report tools, it
 * checks no folder attribute and ignores the context.
 */
using Privilix.Portable.DataModel;
using Privilix.Portable.Plugins.I3;
using System.Collections.Generic;
using System.Windows;

namespace Privilix.Portable.CustomTools
{
    public class I3Settings : ICustomTools
    {
        public string Title => Privilix.Portable.Properties.Resources.Parameters;

        public string DeviceType => "3I";

        public bool CanApplyToDevice => false;

        public bool CanApplyToFolder => true;

        public bool CanApplyToMeasure => false;

        public void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context) { }

        public void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            var window = new ThresholdsWindow(folder);
            // The owner is the application's main window, not context.Caller, so the caller's
            // window plays no part.
            window.Owner = Application.Current.MainWindow;
            window.Execute();
        }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context) { }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context) { }
    }
}
