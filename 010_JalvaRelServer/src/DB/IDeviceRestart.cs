/*
 * Restarts a device of one DeviceType over a Modbus master, and exposes a Delay.
 */
using Modbus.Device;

namespace JalvaRel.Server.DB
{
    interface IDeviceRestart
    {
        string DeviceType { get; }
        int Delay { get; }
        void Restart(DeviceInfo device, ModbusMaster master);
    }
}
