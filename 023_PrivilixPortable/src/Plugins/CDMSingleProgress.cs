/*
 * Reports measurement progress and aborts a running measurement on a CDM device through Modbus
 * holding registers. Register 1721 is read as a three-word status block, and writing 1 to register
 * 1722 requests the abort.
 */
using JalvaRel.IO;

using Privilix.Portable.DataModel;

using Modbus.Device;

using System;

namespace Privilix.Portable.Plugins
{
    public class CDMSingleProgress : IDeviceSingleProgress
    {
        public MeasureProgressInfo GetProgressInfo(IDeviceConnection connection, ModbusMaster master)
        {
            try
            {
                var result = new MeasureProgressInfo();

                // Of the three words, the first is the run state, where nonzero means running and
                // zero means done, and the third is the progress; the second is not read.
                var data = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 1721, 3);
                if (data == null || data.Length == 0)
                {
                    return new MeasureProgressInfo { IsEnabled = false };
                }

                result.HasResult = true;

                result.Progress = data[2];
                result.IsEnabled = data[0] > 0;
                result.IsDone = data[0] == 0;

                return result;
            }
            catch
            {
                // Any read failure reports a disabled, result-less status instead of throwing.
                return new MeasureProgressInfo { IsEnabled = false };
            }
        }
        /// <summary>
        /// Opens a fresh Modbus master per attempt and tries up to 8 times, stopping at the first
        /// write that succeeds; every failure is silently ignored.
        /// </summary>
        public void Abort(IDeviceConnection connection)
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    try
                    {
                        using (var master = connection.ValdConnection.CreateModbusMaster())
                        {
                            master.WriteSingleRegister(connection.ValdConnection.ModbusAddress, 1722, 1);
                        }
                        break;
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
