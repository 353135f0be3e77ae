/*
 * Builds a registry of device measure browser plugins, keyed by device type, once on first use of
 * the class, by activating every plugin the plugin loader finds in the top directory. Lookups and
 * action queries go through this shared dictionary, and each query is delegated to the matching
 * plugin's own SupportsAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Privilix.Portable.DataModel
{
    public static class DeviceBrowserManager
    {
        public static IEnumerable<IDeviceMeasureBrowser> Items => items.Values;

        private static Dictionary<String, IDeviceMeasureBrowser> GetAllItems()
        {
            try
            {
                Dictionary<String, IDeviceMeasureBrowser> retVal =
                    new Dictionary<string, IDeviceMeasureBrowser>();
                foreach (IDeviceMeasureBrowser i in netExtensionLib.Plugin.PluginLoader.Current
                    .ActivaleAll<IDeviceMeasureBrowser>(SearchOption.TopDirectoryOnly))
                {
                    // The first plugin seen for a device type is kept, and later ones with the
                    // same type are skipped so that Add does not throw.
                    if (!retVal.ContainsKey(i.DeviceType))
                        retVal.Add(i.DeviceType, i);
                }


                return retVal;
            }
            catch
            {
                // Any failure while loading leaves the registry empty, so GetPlugin returns null
                // and DevicesThatSupports yields nothing.
                return new Dictionary<string, IDeviceMeasureBrowser>();
            }
        }

        private static readonly Dictionary<String, IDeviceMeasureBrowser> items =
            GetAllItems();

        public static IDeviceMeasureBrowser GetPlugin(String deviceType)
        {
            IDeviceMeasureBrowser retVal;
            // For an unknown device type, retVal stays null.
            items.TryGetValue(deviceType, out retVal);
            return retVal;
        }

        public static bool SupportsAction(String deviceType, DeviceAction action)
        {
            IDeviceMeasureBrowser plugin = GetPlugin(deviceType);
            return plugin != null && plugin.SupportsAction(action);
        }


        public static IEnumerable<String> DevicesThatSupports(DeviceAction action)
        {
            return items.Values.Where(i => i.SupportsAction(action)).Select(i => i.DeviceType);
        }
    }
}
