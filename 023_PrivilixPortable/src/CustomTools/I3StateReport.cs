using JalvaRel.IO;
using Privilix.Portable.DataModel;
using Privilix.Portable.Plugins.I3;
using System.Collections.Generic;
using System.Windows;

namespace Privilix.Portable.CustomTools
{
    public class I3StateReport : ICustomTools
    {
        public string Title => Privilix.Portable.Properties.Resources.I3CurrentStateReport;

        public string DeviceType => "3I";

        public bool CanApplyToDevice => false;

        public bool CanApplyToFolder => true;

        public bool CanApplyToMeasure => false;

        public void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context) { }

        /// <summary>
        /// Only folders that carry a FOLDERTYPE attribute get a state report, opened as the alarm
        /// report type; any other folder shows a warning instead.
        /// </summary>
        public void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            if (folder.Attributes != null
                && folder.Attributes.ContainsKey("FOLDERTYPE"))
            {
                var window = new I3ReportWindow(I3ReportWindow.ReportType.Alarm)
                {
                    Owner = context.Caller,
                    folder = folder
                };
                window.ShowDialog();
            }
            else
            {
                MessageBox.Show(Privilix.Portable.Properties.Resources.I3BadReport,
                    context.Caller.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context) { }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context) { }
    }
}
