/*
 * Implements IPdDeviceLoader by letting the user pick a measurement in DeviceTreeWindow and
 * turning it into PD device data. Load shows the dialog with the last chosen measure preselected,
 * remembers the new choice, finds the plugin for the measure's device type, loads the measurement
 * and asks the plugin for an IPdDevice. It returns null when the dialog is cancelled, no plugin
 * matches or the plugin returns no data.
 */
using System;
using System.Windows;
using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Tools;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
        public class DeviceTreePdDataLoader : IPdDeviceLoader
        {
                private readonly DeviceList _devices;

                public DeviceTreePdDataLoader(DeviceList devices)
                {
                        _devices = devices;
                }

                /// <summary>
                /// Static, so the last choice persists across loader instances and every later Load
                /// call preselects it.
                /// </summary>
                private static MeasureInfo selectedMeasure;
                public static MeasureInfo SelectedMeasure
                {
                        get { return selectedMeasure; }
                        set { selectedMeasure = value; }
                }

                public PdDeviceLoaderArgs Load(Window owner)
                {
                        var dlg = new DeviceTreeWindow(_devices.Items, SelectedMeasure) { Owner = owner };
                        if (dlg.ShowDialog() == true && dlg.SelectedMeasure != null)
                        {
                                // Stored before the plugin lookup, so the choice is remembered
                                // even if loading below returns null.
                                SelectedMeasure = dlg.SelectedMeasure;

                                var devicePlugin = DeviceBrowserManager.GetPlugin(dlg.SelectedMeasure.Parent.ParentDevice.Type);
                                if (devicePlugin == null)
                                {
                                        return null;
                                }

                                var meas = DeviceMeasurement.Load(dlg.SelectedMeasure);
                                var pdDevice = devicePlugin.GetData<IPdDevice<IComplexPulse>>(meas);

                                if (pdDevice==null)
                                {
                                        // Only the no-data case warns the user; a missing plugin
                                        // returns null without a message.
                                        MessageBox.Show(Resources.EmptyMeasure, owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                                        return null;
                                }

                                return new PdDeviceLoaderArgs { EquipmentType = dlg.SelectedMeasure.Parent.GetEquipmentType(), PdDevice = pdDevice };
                        }

                        return null;
                }

        }
}
