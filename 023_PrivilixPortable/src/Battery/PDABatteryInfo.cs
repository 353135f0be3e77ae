using JalvaRel.IO;
using Modbus.Device;

namespace Privilix.Portable.Battery
{
    /// <summary>
    /// Battery and GPS reader of the PD analyzers (FILTERPD derives from it). No file of the checkout gives
    /// the layout; this is the one documented here and answered by the device stand-in:
    /// holding register 11 is the status word (bit 0 GPS on, bit 1 GPS board, bit 5 GLONASS board, as on
    /// GIS-DM; bit 2 charging, bit 3 charged, bit 4 battery fault), register 12 the charge in percent.
    /// </summary>
    public class PDABatteryInfo : BaseGisDmBatteryReader, IDeviceComplexInfo
    {
        public virtual string DeviceType
        {
            get { return "PDAnalyzer"; }
        }

        public DeviceComplexInfo GetBatteryInfo(IDeviceConnection type)
        {
            try
            {
                using (var master = type.ValdConnection.CreateModbusMaster())
                {
                    return GetBatteryInfo(type, master);
                }
            }
            catch
            {
                return new DeviceComplexInfo();
            }
        }

        public DeviceComplexInfo GetBatteryInfo(IDeviceConnection type, ModbusMaster master)
        {
            try
            {
                if (!SettingsManager.CanHandleDeviceType(master, type)) return new DeviceComplexInfo();
                var regs = master.ReadHoldingRegisters(type.ValdConnection.ModbusAddress, 11, 2);
                if (regs == null || regs.Length < 2) return new DeviceComplexInfo();
                if (regs[0] == 0 && regs[1] == 0)
                {
                    return new DeviceComplexInfo { IsInvalid = true };
                }
                var value = new DeviceComplexInfo
                {
                    IsSupportingBaterry = true,
                    IsCharging = GetBit(regs[0], 2),
                    IsCharged = GetBit(regs[0], 3),
                    IsError = GetBit(regs[0], 4),
                    Value = regs[1]
                };
                GetGpsEnabled(regs[0], ref value);
                return value;
            }
            catch
            {
                return new DeviceComplexInfo();
            }
        }
    }
}
