/*
 * Adds single-measurement starting to progress tracking: IsSupported checks a start mode, and
 * Single runs it through a connection and Modbus master.
 */
using JalvaRel.IO;
using Modbus.Device;

namespace Privilix.Portable.DataModel
{
    public interface IDeviceSingleStarter : IDeviceSingleProgress
    {
        bool IsSupported(IDeviceConnection connection, ModbusMaster master, StartSingleMode mode);

        StartSingleResult Single(IDeviceConnection connection, ModbusMaster master, StartSingleMode mode);
    }
}
