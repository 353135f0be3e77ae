/*
 * Entry point of the BDMMain device-configuration plugin. It shows the BdmMain MainWindow modally
 * over the caller and, on OK, serializes the edited setup with a Modbus CRC in its first two
 * bytes. That result is copied into the caller's config buffer.
 */
using JalvaRel.Configuration;
using JalvaRel.Data;
using JalvaRel.Setup.Standard;
using Modbus.Utility;
using System;
using System.Globalization;
using System.Windows;

namespace JalvaRel.Devices.BdmMain
{
    public class Plugin : IDeviceConfigurationPlugin
    {
        /// <summary>
        /// The same type string is reported for both software and hardware type.
        /// </summary>
        private const string DEVICETYPE = "BDMMain";
        public string TypeSoftware { get => DEVICETYPE; }

        public string TypeHardware { get => DEVICETYPE; }

        public string PreShowCommand { get => null; }

        public PluginType Type { get => PluginType.DeviceConfiguration; }

        public bool NeedWindowSetup { get => false; }

        public ConfigurationResult Show(byte[] config, CultureInfo culture, AccessLevel access, object caller, object connectionSettingsCallback)
        {
            var resp = new ConfigurationResult();
            // The owner is set only when the caller is a WPF Window; otherwise the dialog has no
            // owner.
            var mainWnd = new MainWindow(config)
            {
                Owner = caller as Window
            };
            try
            {
                if (mainWnd.ShowDialog() == true)
                {
                    mainWnd.CheckSetup();
                    var buf = mainWnd.Setup.GetBdmSetupStruct().Serialize();
                    // CRC
                    buf[0] = 0;
                    buf[1] = 0;
                    byte[] crc = ModbusUtility.CalculateCrc(buf);
                    buf[0] = crc[0];
                    buf[1] = crc[1];
                    // The buffer is copied over the start of config, which must be at least as
                    // long as the serialized struct.
                    buf.CopyTo(config, 0);
                    resp.DialogResult = 1;
                }
                return resp;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, mainWnd.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                // Any failure reports 0. A cancelled dialog returns resp with DialogResult left at
                // its default.
                resp.DialogResult = 0;
                return resp;
            }
        }
    }
}
