/*
 * Registers a custom tool that works only on device folders. The Can flags allow folders alone,
 * and the device, measure and range entry points throw NotSupportedException. ExecuteFolder opens
 * a VectorWindow for the folder as a modal dialog owned by the calling window.
 */
using JalvaRel.Data;
using Privilix.Portable.CustomTools;
using Privilix.Portable.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable 612

namespace Privilix.Portable.Reporting
{
    public class VectorReport : ICustomTools
    {
        public string Title
        {
            get
            {
                return Properties.Resources.VectorDiagrams;
            }
        }

        public string DeviceType
        {
            get
            {
                return "TDMM3F";
            }
        }

        public bool CanApplyToDevice
        {
            get
            {
                return false;
            }
        }

        public bool CanApplyToFolder
        {
            get
            {
                return true;
            }
        }

        public bool CanApplyToMeasure
        {
            get
            {
                return false;
            }
        }

        public void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context)
        {
            throw new NotSupportedException();
        }

        public void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            // The dialog opens only if the folders returned by GetAllFolders hold at least one
            // measure; otherwise the call does nothing.
            if (folder.GetAllFolders().SelectMany(f => f.Measures).Any())
            {
                var window = new VectorWindow(folder, context);
                window.Owner = context.Caller;

                // ShowDialog blocks until the window is closed.
                window.ShowDialog();
            }
        }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context)
        {
            throw new NotSupportedException();
        }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context)
        {
            throw new NotSupportedException();
        }
    }
}
