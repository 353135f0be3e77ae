/*
 * Matches a folder's parent device type against the SupportedDevices lists of the registered
 * export handlers, which start as a single GISDMExportHandler; a folder without a parent device is
 * never exportable.
 */
using System.Linq;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.Export
{
    public static class ExportHandlerCollection
    {
        private static IExportHandler[] handlers = {new GISDMExportHandler()};

        public static IExportHandler[] Handlers
        {
            get => handlers;
            set => handlers = value;
        }

        public static bool CanExport(DeviceFolder folder)
        {
            if (folder.ParentDevice == null) return false;
            return handlers.SelectMany(h => h.SupportedDevices).Contains(folder.ParentDevice.Type);
        }

        public static IExportHandler GetHandler(DeviceFolder folder)
        {
            if (folder.ParentDevice == null) return null;
            // When several handlers list the same type, array order decides which one is returned.
            return handlers.FirstOrDefault(h => h.SupportedDevices.Contains(folder.ParentDevice.Type));
        }
    }
}
