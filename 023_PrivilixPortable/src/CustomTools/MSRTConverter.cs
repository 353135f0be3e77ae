/*
 * Repackages runtime recordings in a folder as .ms measurement files. Each runtime measure is
 * opened through RuntimePlayer and its footer is read. A DeviceMeasurement is then built with two
 * blocks, the footer as type 4 and a parameter structure as type 0, and saved beside the measures
 * under the measure's tick count. Only folder requests do anything.
 */
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO;
using Privilix.Portable.DataModel;
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace Privilix.Portable.CustomTools
{
    public class MSRTConverter : ICustomTools
    {
        public string Title => Privilix.Portable.Properties.Resources.MSRTConverter;

        public virtual string DeviceType => "CDR";

        public bool CanApplyToDevice => false;

        public bool CanApplyToFolder => true;

        public bool CanApplyToMeasure => false;

        public void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context) { }

        public void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            try
            {
                // Only runtime measures are used; none returns quietly with no message.
                MeasureInfo[] measures = folder.GetMeasures().Where(m => m.Attribute == MeasureAttribute.Runtime).ToArray();
                if (measures.Length == 0)
                    return;
                foreach (MeasureInfo measure in measures)
                {
                    using (RuntimePlayer player = new RuntimePlayer(measure.FileName, true))
                    {
                        // A recording with a null or empty footer is skipped and writes no file.
                        byte[] footer = player.File.ReadFooter();
                        if (footer == null || footer.Length == 0)
                            continue;
                        DeviceMeasurement content = new DeviceMeasurement
                        {
                            DeviceType = folder.ParentDevice.Type,
                            Time = measure.Time
                        };
                        content.Blocks.Add(new DeviceMeasurement.Block()
                        {
                            Data = footer,
                            IsArchived = false,
                            Type = 4
                        });
                        // Starts from a zero-filled buffer sized by Marshal.SizeOf, so every field
                        // not set below stays zero.
                        stParameters parameters = new byte[Marshal.SizeOf(typeof(stParameters))].Deserialize<stParameters>();
                        parameters.FileType = 128;
                        parameters.Tempfile = 128;
                        content.Blocks.Add(new DeviceMeasurement.Block() { Data = parameters.Serialize(), IsArchived = false, Type = 0 });

                        content.Repack();
                        // Measures with equal timestamps map to one name, and the later one
                        // overwrites.
                        string fileName = Path.Combine(folder.GetFullPath(), string.Format("{0}.ms", measure.Time.Ticks));
                        content.FileSerializeAs(fileName);
                    }
                }
            }
            catch (Exception error)
            {
                // The caption is this tool's title, not the caller's; files already written stay
                // in place.
                MessageBox.Show(error.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context) { }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context) { }
    }
}
