/*
 * Reads IDR10 measurement progress from holding register 440, counting a value of 100 or more as
 * done.
 */
using JalvaRel.IO;

using Privilix.Portable.DataModel;

using Modbus.Device;

using System;

namespace Privilix.Portable.Plugins
{
    public class IDR10SingleProgress : IDeviceSingleProgress
    {
        public MeasureProgressInfo GetProgressInfo(IDeviceConnection connection, ModbusMaster master)
        {
            try
            {
                var result = new MeasureProgressInfo();

                var data = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 440, 1);
                if (data == null || data.Length == 0)
                {
                    // An empty read, or any exception below, yields a disabled status with no
                    // result.
                    return new MeasureProgressInfo { IsEnabled = false };
                }

                result.HasResult = true;
                result.Progress = data[0];
                result.IsEnabled = data[0] >= 0;
                // Progress is the raw register value; for example, 60 reports running at 60 with
                // IsDone false.
                result.IsDone = data[0] >= 100;
                
                return result;
            }
            catch
            {
                return new MeasureProgressInfo { IsEnabled = false };
            }
        }
        /// <summary>
        /// Abort writes nothing to the device.
        /// </summary>
        public void Abort(IDeviceConnection connection)
        {
        }
    }
}
