/*
 * Exports stored measurements of a device or folder as one .dat file per enabled channel. Both
 * execute methods pass their measures to Convert. Convert asks for an output folder, converts each
 * non-runtime measure on a worker thread through the browser plugin registered for DeviceType, and
 * then opens Explorer there. The chosen folder is static, so this class and every subclass reopen
 * the dialog where the last export went.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;
using Privilix.Portable.DataModel;
using netExtensionLib.Xml;
using TORROZO.Conversion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Privilix.Portable.CustomTools
{
    public class ElmerixConverter : ICustomTools
    {
        public string Title => Privilix.Portable.Properties.Resources.ConvertElmerix;

        public virtual string DeviceType => "GIS-DM";

        public bool CanApplyToDevice => true;

        public bool CanApplyToFolder => true;

        public bool CanApplyToMeasure => false;

        /// <summary>
        /// Инструмент анализа.
        /// </summary>
        public object PDExpertTools { get; private set; }

        /// <summary>
        /// Being async void, this returns once the background run starts and hands back no task, so
        /// Convert must catch and report its own failures.
        /// </summary>
        public async void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context) { await Convert(device.GetMeasures(), context); }

        public async void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context) { await Convert(folder.GetMeasures(), context); }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context) { }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context) { }

        /// <summary>
        /// Gives yyyyMMddHHmmssfff plus a one-based channel suffix: 09:05:03.007 on channel number
        /// 0 ends in 090503007-ch1.dat, so equal times on one channel collide.
        /// </summary>
        private static string GetName(DateTime value, int channel)
        {
            return string.Format("{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}{5:d2}{6:d3}", value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond) + string.Format("-ch{0}", channel + 1) + ".dat";
        }

        /// <summary>
        /// Process-wide and shared by all subclasses; unset until the first confirmed dialog.
        /// </summary>
        private static string Folder { get; set; }

        private async Task Convert(IEnumerable<MeasureInfo> info, CustomToolsExecutionContext context)
        {
            try
            {
                // An empty list returns before any dialog appears.
                if (info.Any())
                {
                    // With no registered browser plugin for this type, the method ends silently
                    // without asking for a folder.
                    IDeviceMeasureBrowser plugin = DeviceBrowserManager.GetPlugin(DeviceType);
                    if (plugin != null)
                    {
                        using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
                        {
                            dialog.SelectedPath = Folder;
                            // Cancelling writes nothing and keeps the remembered folder.
                            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                                return;
                            Folder = dialog.SelectedPath;
                            // The using block encloses the await, so the dialog stays undisposed
                            // while the task reads its path.
                            await Task.Run(() =>
                            {
                                // One converter, built from settings deserialized from
                                // PdSettingsManager.Path, serves every measure in this run.
                                TORROZO.Conversion.PDExpertTools cnv =
                                    new TORROZO.Conversion.PDExpertTools(PdSettingsManager.Path.FileDeserializeAs<PdExpertSettings>());
                                foreach (MeasureInfo measure in info)
                                {
                                    if (measure.Attribute != MeasureAttribute.Runtime)
                                    {
                                        // Header parameters are loaded only when missing and kept
                                        // on the measure.
                                        if (measure.HeaderParameters == null)
                                            measure.HeaderParameters = measure.LoadHeaderParameters();
                                        // A null device, meaning no complex-pulse data, skips the
                                        // measure.
                                        IPdDevice<IComplexPulse> device = plugin.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(measure));
                                        if (device != null)
                                        {
                                            foreach (PdChannel<IComplexPulse> channel in device.Where(c => c.IsEnabled))
                                            {
                                                NamedParameter p1 = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == 2001);
                                                NamedParameter p2 = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == 2002);
                                                // Defaults are 25 and 50. Humidity from 2002 is kept
                                                // only within 1 to 100, so 0 or 120 leaves 50.
                                                // Temperature from 2001 is taken unchecked.
                                                float temperature = 25;
                                                sbyte humidity = 50;
                                                if (p1 != null) temperature = p1.Value;
                                                if (p2 != null && p2.Value > 0 && p2.Value <= 100)
                                                    humidity = (sbyte)p2.Value;

                                                UserCodeICU s = new UserCodeICU();
                                                LogicalNode i = new LogicalNode();

                                                // Picks this channel's entry from possibilities
                                                // computed for the whole device; a null list or no
                                                // match passes null on.
                                                Possibility poss = cnv.GetPossibility(device)?.FirstOrDefault(r => r.Channel == channel.Number);

                                                // Searches upward for FOLDERTYPE 2, 3 and 4 to name
                                                // substation, equipment and test position; a missing
                                                // level leaves null.
                                                var l2 = measure.Parent.GetAttributeUpFolder("FOLDERTYPE", "2");
                                                var l3 = measure.Parent.GetAttributeUpFolder("FOLDERTYPE", "3");
                                                var l4 = measure.Parent.GetAttributeUpFolder("FOLDERTYPE", "4");
                                                s.SubstationName = l2?.Name;
                                                i.HVEquipmentName = l3?.Name;
                                                i.TestPositionName = l4?.Name;

                                                byte[] dat = DatFileConverter.ConvertPRPD(device, channel, s, i, measure.Time, poss?.Value, Weather.Unknow, (byte)humidity, temperature);

                                                if (dat != null)
                                                {
                                                    string path = Path.Combine(dialog.SelectedPath, GetName(measure.Time, channel.Number));

                                                    // A file with the same name is replaced.
                                                    if (File.Exists(path))
                                                        File.Delete(path);

                                                    File.WriteAllBytes(path, dat);
                                                }
                                            }
                                        }
                                    }

                                }
                            });
                            // Runs even when no file was written.
                            Process.Start("explorer", dialog.SelectedPath);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Any failure stops the rest, leaves written files, and is captioned with the
                // caller's title.
                MessageBox.Show(error.Message, context.Caller?.Title,
                       MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
