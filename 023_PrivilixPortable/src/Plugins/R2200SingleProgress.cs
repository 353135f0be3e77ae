/*
 * Reports R2200 measurement progress from holding register 440 and aborts by writing 1 to register
 * 441. Progress at 100 or more counts as done, and any read failure yields a disabled status with
 * no result.
 */
using JalvaRel.IO;

using Privilix.Portable.DataModel;

using Modbus.Device;

using System;

namespace Privilix.Portable.Plugins
{
    public class R2200SingleProgress : IDeviceSingleProgress
    {
        public MeasureProgressInfo GetProgressInfo(IDeviceConnection connection, ModbusMaster master)
        {
            try
            {
                var result = new MeasureProgressInfo();

                var data = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 440, 1);
                if (data == null || data.Length == 0)
                {
                    return new MeasureProgressInfo { IsEnabled = false };
                }

                result.HasResult = true;
                // The register value is used directly as progress; for example, 100 sets IsDone.
                result.Progress = data[0];
                result.IsEnabled = data[0] >= 0;
                result.IsDone = data[0] >= 100;

                return result;
            }
            catch
            {
                return new MeasureProgressInfo { IsEnabled = false };
            }
        }
        /// <summary>
        /// Maps value linearly from [min, max] to [minScale, maxScale] and clamps the result: 5 in
        /// 0..10 onto 0..100 gives 50, 15 clamps to 100, and equal min and max give NaN or
        /// infinity, returning minScale.
        /// </summary>
        static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(result) || double.IsInfinity(result)) return minScale;
            if (result < minScale) return minScale;
            if (result > maxScale) return maxScale;
            return result;
        }

        /// <summary>
        /// Tries up to 8 times, each with a new Modbus master, stopping after the first successful
        /// write; all errors are swallowed.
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
                            master.WriteSingleRegister(connection.ValdConnection.ModbusAddress, 441, 1);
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
