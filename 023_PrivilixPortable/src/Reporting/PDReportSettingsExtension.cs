/*
 * Adds a folder-level tool that edits the report settings stored on a device folder. Of the four
 * Execute methods, only ExecuteFolder does any work. It reads the serialized settings from the
 * folder's "PDREPORTSETTINGS" attribute, falling back to a new PDReportSettings when the attribute
 * is empty or fails to deserialize, and opens PDReportSettingsWindow on that model. On OK the
 * model is serialized back into the attribute, or the attribute is removed if the user chose
 * defaults, and the folder's attributes are saved. The subclasses override only DeviceType, using
 * the same strings as report extensions such as CDM45Report.
 */
using System;
using System.Collections.Generic;

using netExtensionLib.Xml;

namespace Privilix.Portable.Reporting
{
    public class PDReportSettingsExtension : CustomTools.ICustomTools
    {
        public string Title
        {
            get
            {
                return Properties.Resources.ReportSettings;
            }
        }

        /// <summary>
        /// This is the only member the subclasses below override, so all of them share the folder
        /// behaviour unchanged.
        /// </summary>
        public virtual string DeviceType
        {
            get
            {
                return "GIS-DM";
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

        /// <summary>
        /// Does nothing, like ExecuteRange and ExecuteMeasure; CanApplyToDevice and
        /// CanApplyToMeasure are both false.
        /// </summary>
        public void ExecuteDevice(DataModel.PortableDevice device, CustomTools.CustomToolsExecutionContext context)
        {
        }

        public void ExecuteRange(IEnumerable<DataModel.MeasureInfo> measures, CustomTools.CustomToolsExecutionContext context)
        {
        }

        public void ExecuteFolder(DataModel.DeviceFolder folder, CustomTools.CustomToolsExecutionContext context)
        {
            try
            {
                string settings = folder.GetAttributeUp("PDREPORTSETTINGS");
                PDReportSettings model;
                // An empty attribute and one that fails to deserialize both give default settings,
                // so a bad stored value does not block the dialog; it is overwritten only if the
                // user then presses OK.
                try
                {
                    if (!string.IsNullOrEmpty(settings))
                    {
                        model = settings.StringDeserializeAs<PDReportSettings>();
                    }
                    else
                    {
                        model = new PDReportSettings();
                    }
                }
                catch
                {
                    model = new PDReportSettings();
                }
                // The window gets this same model instance as its DataContext, so what is
                // serialized on OK is this object's state after editing.
                var window = new PDReportSettingsWindow(model)
                {
                    Owner = context.Caller
                };
                if (window.ShowDialog() == true)
                {
                    // Choosing defaults removes the attribute rather than storing default values,
                    // so the next read falls back to a new PDReportSettings.
                    if (window.DefaultSettings)
                    {
                        folder.RemoveAttrebute("PDREPORTSETTINGS");
                    }
                    else
                    {
                        folder.AddAttribute("PDREPORTSETTINGS", model.StringSerializeAs());
                    }
                    // Runs for both branches. On Cancel nothing is saved and the edited model is
                    // simply dropped.
                    folder.SaveAttributes();
                }
            }
            catch (Exception ex)
            {
                // Errors from reading, the dialog or saving are shown under the tool's title
                // instead of reaching the caller.
                System.Windows.MessageBox.Show(ex.Message, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        public void ExecuteMeasure(DataModel.MeasureInfo measure, CustomTools.CustomToolsExecutionContext context)
        {
        }
    }

    public class CDM45PDReportSettingsExtension : PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "CDM-45";
            }
        }
    }

    /// <summary>
    /// CDM30, CDM15 and CDM6 derive from the CDM45 extension, but because only DeviceType is
    /// overridden, they behave exactly like the base class.
    /// </summary>
    public class CDM30PDReportSettingsExtension : CDM45PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "CDM-30";
            }
        }
    }

    public class CDM15PDReportSettingsExtension : CDM45PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "CDM-15";
            }
        }
    }

    public class CDM6PDReportSettingsExtension : CDM45PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "CDM-6/15/30/45";
            }
        }
    }

    public class TDMPDReportSettingsExtension : PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "TDMM3F";
            }
        }
    }

    public class CDRPDReportSettingsExtension : PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "CDR";
            }
        }
    }

    public class PDAnalizerReportSettingsExtension : PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "PDAnalyzer";
            }
        }
    }

    public class PDAnalizer3ReportSettingsExtension : PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "PDAnalyzer3";
            }
        }
    }

    public class PD72ReportSettingsExtension : PDAnalizerReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "PD72";
            }
        }
    }

    public class PD61ReportSettingsExtension : PDAnalizerReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "PD61";
            }
        }
    }

    public class MDRSettingsExtension : PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "MDR";
            }
        }
    }

    public class IDR10SettingsExtension : PDReportSettingsExtension
    {
        public override string DeviceType
        {
            get
            {
                return "IDR-10";
            }
        }
    }
}
