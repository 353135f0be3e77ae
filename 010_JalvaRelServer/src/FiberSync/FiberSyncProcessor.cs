/*
 * Overrides GetDevices to return the device list that SqlCommands.GetDeviceInfo reads in
 * RegularJalvarelAndModbus query mode.
 */
using System.Collections.Generic;
using JalvaRel.Server.DB;
# nullable enable
namespace JalvaRel.Server.FiberSync
{
    public class FiberSyncProcessor:FiberSyncProcessorBase
    {
        public override List<DeviceInfo> GetDevices() {
            return SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus);
        }
    }
}
