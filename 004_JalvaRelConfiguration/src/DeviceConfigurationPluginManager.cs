using System.Linq;
using netExtensionLib.Plugin;

namespace JalvaRel.Configuration
{
    /// <summary>
    /// The configuration plug-ins of the program (IDeviceConfigurationPlugin types in its folder), found by
    /// device type.
    /// </summary>
    public class DeviceConfigurationPluginManager
    {
        private static DeviceConfigurationPluginManager factory;

        private IDeviceConfigurationPlugin[] _plugins;

        public static DeviceConfigurationPluginManager Factory => factory ?? (factory = new DeviceConfigurationPluginManager());

        /// <summary>
        /// The plug-ins are loaded on the first call.
        /// </summary>
        public IDeviceConfigurationPlugin[] Plugins => _plugins ?? (_plugins = PluginLoader.Current.ActivaleAll<IDeviceConfigurationPlugin>().ToArray());

        /// <summary>
        /// The plug-in whose TypeSoftware is the device type (exact), or null.
        /// </summary>
        public IDeviceConfigurationPlugin ByType(string type)
        {
            return Plugins.FirstOrDefault(p => p.TypeSoftware == type);
        }
    }
}
