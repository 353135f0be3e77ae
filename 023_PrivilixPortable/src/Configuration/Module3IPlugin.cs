/*
 * Registers a configuration plugin for the "3I" software and hardware type. Show opens the
 * I3Browser setup on the raw configuration and returns its dialog result, without using the
 * culture, access level or callbacks.
 */
using JalvaRel.Configuration;
using Privilix.Portable.Plugins;
using System;

namespace Privilix.Portable.Configuration
{
    public class Module3IPlugin : JalvaRel.Configuration.IDeviceConfigurationPlugin
    {
        public string TypeSoftware => "3I";

        public string TypeHardware => "3I";

        public ConfigurationResult Show(byte[] config, System.Globalization.CultureInfo culture, AccessLevel access, object caller, object connectionCallback)
        {
            return new ConfigurationResult() { DialogResult = I3Browser.ShowSetup(config) };
        }
        public PluginType Type => PluginType.RecionBrowser;

        public bool NeedWindowSetup => false;

        public string PreShowCommand => null;
    }
}
