using JalvaRel.IO;
using netExtensionLib.Plugin;
using System.IO;
using System.Linq;

namespace Privilix.Portable.CustomReaders
{
    /// <summary>
    /// The readers (ICustomReader) of the program folder, loaded once; a folder of a device type that
    /// one of them can read is read through it instead of Modbus.
    /// </summary>
    public static class CustomReaderManager
    {
        private static readonly ICustomReader[] items = Init();

        private static ICustomReader[] Init()
        {
            try
            {
                return PluginLoader.Current.ActivaleAll<ICustomReader>(SearchOption.TopDirectoryOnly).ToArray();
            }
            catch
            {
                return new ICustomReader[0];
            }
        }

        /// <summary>
        /// The first reader that can read the type, or null.
        /// </summary>
        public static ICustomReader GetCustomReader(IDeviceType type)
        {
            return items.FirstOrDefault(r => r.CanRead(type));
        }
    }
}
