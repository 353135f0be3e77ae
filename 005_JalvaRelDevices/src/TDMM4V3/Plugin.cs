/*
 * Exposes the M4Window editor as a configuration plugin for the TDMM4PDv3 device type. Show builds
 * the window from the caller's config array. Only when the window closes with true are the
 * resulting bytes copied back into that array in place and DialogResult set to 1.
 */
using JalvaRel.Configuration;
using System;
using System.Collections.Generic;

namespace JalvaRel.Devices.TDMM4V3
{
    using System;

    public class Plugin : IDeviceConfigurationPlugin
    {
        private const string DEVICETYPE = "TDMM4PDv3";

        public bool NeedWindowSetup => false;

        public PluginType Type => PluginType.Configuration;

        public string TypeHardware => DEVICETYPE;

        public string TypeSoftware => DEVICETYPE;

        public string PreShowCommand => null;

        public ConfigurationResult Show(byte[] config, System.Globalization.CultureInfo culture, AccessLevel access, Object caller, object connectionSettingsCallback)
        {
            var result = new ConfigurationResult();

            var settings = new M4Window(config)
            {
                Owner = caller as System.Windows.Window
            };

            if (settings.ShowDialog() == true)
            {
                // config must be at least as long as the setup bytes, since CopyTo writes into it
                // from offset 0.
                settings.ViewModel.GetSetup().CopyTo(config, 0);
                result.DialogResult = 1;
            }
            return result;
        }
    }
}
