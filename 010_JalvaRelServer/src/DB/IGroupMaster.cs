/*
 * Reads slave status from a main address over Modbus, keyed by byte address; SlaveStatus is stored
 * in a byte.
 */
using Modbus.Device;
using System.Collections.Generic;

namespace JalvaRel.Server.DB
{
    interface IGroupMaster
    {
        string DeviceType { get; }
        Dictionary<byte, SlaveInfo> GetStatus(ModbusMaster master, byte mainAddress);
    }

    enum SlaveStatus : byte
    {
        Ready = 0,
        Busy = 1,
        Unknown = 0xFF
    }
}
