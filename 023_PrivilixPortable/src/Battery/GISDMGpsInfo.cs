/*
 * Reads a GIS-DM's GPS status word, holding register 11, and decodes it through the base class's
 * GetGpsEnabled into a DeviceComplexInfo; no battery fields are filled. The one-argument
 * GetBatteryInfo opens its own master and delegates. Both overloads turn any exception into an
 * empty result. CDRGpsInfo differs only by reporting "CDR".
 */
using Privilix.Portable.Battery;
using Modbus.Device;
using Modbus.Extensions.Enron;
using Modbus.Message;
using Modbus.Utility;
using JalvaRel.IO;


namespace Privilix.Portable.Battery
{
    public class GISDMGpsInfo : BaseGisDmBatteryReader,  IDeviceComplexInfo
    {

        public virtual string DeviceType
        {
            get { return "GIS-DM"; }
        }


        public DeviceComplexInfo GetBatteryInfo(IDeviceConnection type)
        {
            try
            {
                using (var master = type.ValdConnection.CreateModbusMaster())
                {
                    return this.GetBatteryInfo(type, master);
                }
            }
            catch
            {
                return new DeviceComplexInfo { };
            }
        }

        public DeviceComplexInfo GetBatteryInfo(IDeviceConnection type, ModbusMaster master)
        {
            try
            {
                // A device that SettingsManager does not accept for this type gets an empty result
                // without any register read.
                if (!SettingsManager.CanHandleDeviceType(master, type)) return new DeviceComplexInfo { };

                var regs = master.ReadHoldingRegisters(type.ValdConnection.ModbusAddress, 11, 1);
                if (regs == null || regs.Length < 1) return new DeviceComplexInfo { };

                var value = new DeviceComplexInfo();

               
                //bit0 - GPS enable
                //bit1 - GPS board exist
                //bit5 - Glonass board exist
                GetGpsEnabled(regs[0], ref value);
                return value;
            }
            catch
            {
                return new DeviceComplexInfo { };
            }

        }

    }


    /// <summary>
    /// Reuses all GIS-DM reading logic; only the type string differs.
    /// </summary>
    public class CDRGpsInfo : GISDMGpsInfo
    {

        public override string DeviceType
        {
            get { return "CDR"; }
        }
    }
}
