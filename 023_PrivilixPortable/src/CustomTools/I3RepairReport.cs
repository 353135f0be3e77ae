/*
 * Offers a repair report for 3I devices, available only on folders. A folder carrying a FOLDERTYPE
 * attribute opens a modal report window in repair mode, owned by the caller and given the folder.
 * Other folders get a warning. Device, measure and range requests do nothing.
 */
using JalvaRel.IO;
using Privilix.Portable.DataModel;
using Privilix.Portable.Plugins.I3;
using System.Collections.Generic;
using System.Windows;

namespace Privilix.Portable.CustomTools
{
    public class I3RepairReport : ICustomTools
    {
        public string Title => Privilix.Portable.Properties.Resources.I3RepairReport;

        public string DeviceType => "3I";

        public bool CanApplyToDevice => false;

        public bool CanApplyToFolder => true;

        public bool CanApplyToMeasure => false;

        public void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context) { }

        public void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            // The null check on Attributes must precede ContainsKey. Any FOLDERTYPE value passes;
            // only the key's presence matters.
            if (folder.Attributes != null
                && folder.Attributes.ContainsKey("FOLDERTYPE"))
            {
                var window = new I3ReportWindow(I3ReportWindow.ReportType.Repair)
                {
                    Owner = context.Caller,
                    folder = folder
                };
                window.ShowDialog();
            }
            else
            {
                // Needs a non-null Caller, because its title captions the warning.
                MessageBox.Show(Privilix.Portable.Properties.Resources.I3BadReport,
                    context.Caller.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context) { }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context) { }
    }
}
