using JalvaRel.IO;
using Modbus.Device;
using System.Linq;

namespace Privilix.Portable.Battery
{
    /// <summary>
    /// Finds the battery/GPS reader for a device type among the readers of this program and reads
    /// through it. A device type without a reader gives "no battery support".
    /// </summary>
    public static class DeviceInfoManager
    {
        private static readonly IDeviceComplexInfo[] handlers =
        {
            new GISDMGpsInfo(), new CDRGpsInfo(), new AR700BatteryInfo(), new PDABatteryInfo(), new FilterpdBatteryInfo()
        };

        public static IDeviceComplexInfo GetHandler(IDeviceConnection device)
        {
            if (device == null)
            {
                return null;
            }
            return handlers.FirstOrDefault(h => h.DeviceType == device.DeviceType);
        }

        public static bool CanHandle(IDeviceConnection device)
        {
            return GetHandler(device) != null;
        }

        public static DeviceComplexInfo GetBatteryInfo(IDeviceConnection device)
        {
            var handler = GetHandler(device);
            return handler == null ? new DeviceComplexInfo { IsSupportingBaterry = false } : handler.GetBatteryInfo(device);
        }

        /// <summary>
        /// Reads over a master the caller already holds (the online windows share theirs).
        /// </summary>
        public static DeviceComplexInfo GetBatteryInfo(IDeviceConnection device, ModbusMaster master)
        {
            var handler = GetHandler(device);
            return handler == null ? new DeviceComplexInfo { IsSupportingBaterry = false } : handler.GetBatteryInfo(device, master);
        }
    }
}
