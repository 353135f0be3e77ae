/*
 * Variant of PDABatteryInfo that reports the device type "FILTERPD" and always clears both GPS
 * flags, whatever the status word holds.
 */
using JalvaRel.IO;
using Modbus.Device;

namespace Privilix.Portable.Battery
{
    public class FilterpdBatteryInfo : PDABatteryInfo
    {
        public override string DeviceType
        {
            get
            {
                return "FILTERPD";
            }
        }

        protected override void GetGpsEnabled(ushort value, ref DeviceComplexInfo info)
        {
            info.IsGPSEnabled =  false;
            info.IsGPSSupported = false;
        }
    }
}
