/*
 * Contract for a per-device-type module that reads satellite info and battery info through a
 * device connection, with an overload that also takes a Modbus master.
 */
using JalvaRel.IO;
using Modbus.Device;

namespace Privilix.Portable.Battery
{
    public interface IDeviceComplexInfo
    {
        string DeviceType { get; }

        SateliteInfo GetSateliteInfo(IDeviceConnection connection);

        DeviceComplexInfo GetBatteryInfo(IDeviceConnection type);

        DeviceComplexInfo GetBatteryInfo(IDeviceConnection type, ModbusMaster master);
    }
}
