/*
 * A configuration plugin for the TDMM3BMV2 device type. Show opens a modal MainWindow over the
 * caller's configuration bytes and, if the user confirms, writes the edited setup back into that
 * same buffer with a fresh Modbus CRC in its last two bytes. The plugin reports the same type
 * string for hardware and software, needs no separate setup window, and issues no pre-show
 * command.
 */
using JalvaRel.Configuration;
using Modbus.Utility;
using System.Globalization;
using System.Windows;

namespace JalvaRel.Devices.TDMM3V2
{

    public class Plugin : IDeviceConfigurationPlugin
    {
        const string DEVICETYPE = "TDMM3BMV2";


        public bool NeedWindowSetup
        {
            get
            {
                return false;
            }
        }

        public PluginType Type
        {
            get
            {
                return PluginType.Both;
            }
        }

        public string TypeHardware
        {
            get
            {
                return DEVICETYPE;
            }
        }

        public string TypeSoftware
        {
            get
            {
                return DEVICETYPE;
            }
        }

        public string PreShowCommand
        {
            get
            {
                return null;
            }
        }

        public ConfigurationResult Show(byte[] config, CultureInfo culture, AccessLevel access, object caller, object connectionSettingsCallback)
        {
            ConfigurationResult result = new ConfigurationResult();

            // AccessLevel.Show limits the window to user-level content; every other access level
            // shows all content.
            MainWindow w = new MainWindow(config, access == AccessLevel.Show ? ContentVisible.User : ContentVisible.All);
            w.Owner = caller as Window;

            // Cancelling or closing the dialog leaves config untouched and returns the default
            // ConfigurationResult.
            if (w.ShowDialog() == true)
            {
                byte[] setup = MainWindow.Serialize<Data.TDMM3V2.stSetup>(w.Setup);
                // The last two bytes are the CRC slot, so they are zeroed first and the CRC is
                // then computed over the whole serialized buffer, that slot included.
                setup[setup.Length - 2] = 0;
                setup[setup.Length - 1] = 0;
                byte[] crc = ModbusUtility.CalculateCrc(setup);

                setup[setup.Length - 2] = crc[0];
                setup[setup.Length - 1] = crc[1];

                // This overwrites config starting at index 0, so config must be at least as long
                // as the serialized setup.
                setup.CopyTo(config, 0);
                result.DialogResult = 1;

            }

            return result;
        }
    }

}
