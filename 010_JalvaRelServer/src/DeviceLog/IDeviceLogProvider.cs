/*
 * Reads a device log from a context, for the listed device types.
 */
using JalvaRel.Data;

namespace JalvaRel.Server.DeviceLog
{
    interface IDeviceLogProvider
    {
        string[] SupportedDeviceTypes { get; }
        InternalDeviceLog ReadLog(DeviceLogProviderContext context);
    }
}
