using JalvaRel.IO;
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// The measurements of a tree node that is a connection (a device or a folder).
    /// </summary>
    public static class ConnectionExtension
    {
        /// <summary>
        /// Every measurement below the device or folder, its subfolders included; none for any other
        /// connection.
        /// </summary>
        public static IEnumerable<MeasureInfo> GetMeasures(this IDeviceConnection connection)
        {
            IEnumerable<DeviceFolder> folders;
            if (connection is PortableDevice device)
            {
                folders = device.GetAllFolders();
            }
            else if (connection is DeviceFolder folder)
            {
                folders = folder.GetAllFolders();
            }
            else
            {
                folders = Enumerable.Empty<DeviceFolder>();
            }
            return folders.SelectMany(f => f.Measures);
        }
    }
}
