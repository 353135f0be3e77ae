/*
 * Reads a device's measurement progress over Modbus and, in the derived class, starts single
 * measurements by sending ASCII text commands through a user string function code after checking
 * the firmware version. GetProgressInfo maps one holding register to enabled, progress and done
 * flags, and Abort writes register 65500 through a Modbus master it opens itself. IsSupported
 * parses the reply to "VER ?;", and Single sends the command chosen by mode and interprets the
 * echoed text.
 */
using Modbus.Device;
using System;
using System.Linq;
using System.Text;

namespace Privilix.Portable.Plugins
{
    public class GisDmSingleProgress : Privilix.Portable.DataModel.IDeviceSingleProgress
    {
        /// <summary>
        /// Reads eight registers starting at 65501 but uses only data[1]: 45 gives IsEnabled true,
        /// IsDone false and Progress 45; 0 gives IsEnabled false; exactly 100 gives IsDone. A null
        /// or empty reply, or any exception, yields IsEnabled false with HasResult left at its
        /// default.
        /// </summary>
        public virtual Privilix.Portable.DataModel.MeasureProgressInfo GetProgressInfo(JalvaRel.IO.IDeviceConnection connection, Modbus.Device.ModbusMaster master)
        {
            try
            {
                Privilix.Portable.DataModel.MeasureProgressInfo result = new Privilix.Portable.DataModel.MeasureProgressInfo();

                //Progress
                var data = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 65501, 8);
                if (data == null || data.Length == 0)
                    return new Privilix.Portable.DataModel.MeasureProgressInfo() { IsEnabled = false };

                result.HasResult = true;
                result.Progress = data[1];
                result.IsEnabled = data[1] > 0;
                result.IsDone = data[1] == 100;

                return result;
            }
            catch
            {
                return new Privilix.Portable.DataModel.MeasureProgressInfo() { IsEnabled = false };
            }
        }

        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double res = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(res) || double.IsInfinity(res))
                return minScale;
            if (res < minScale)
                return minScale;
            if (res > maxScale)
                return maxScale;
            return res;
        }


        /// <summary>
        /// Tries up to eight times to write 1 to register 65500, each time with a new master that
        /// is disposed afterwards; it stops after the first write that does not throw and returns
        /// silently if every attempt fails.
        /// </summary>
        public virtual void Abort(JalvaRel.IO.IDeviceConnection connection)
        {
            try
            {
                for(int i=0;i<8;i++)
                {
                    try
                    {
                        using (var master = connection.ValdConnection.CreateModbusMaster())
                        {
                            master.WriteSingleRegister(connection.ValdConnection.ModbusAddress, 65500, 1);
                            break;
                        }
                    }
                    catch { }
                }
                
            }
            catch
            {
            }
        }
    }
    public class GisDmSingleProgressSingle : GisDmSingleProgress, Privilix.Portable.DataModel.IDeviceSingleStarter, Privilix.Portable.DataModel.IDeviceSingleProgress
    {
        private const string REGULAR = "SINGLE;";
        private const string QUICK = "SINGLE 5;";
        private const string VER = "VER ?;";

        /// <summary>
        /// Sends "SINGLE 5;" for SingleNoMemory and "SINGLE;" for any other mode, then matches the
        /// uppercased reply against both. A null or empty reply gives Faulted; there is no catch
        /// here, so Modbus errors reach the caller.
        /// </summary>
        public virtual Privilix.Portable.DataModel.StartSingleResult Single(JalvaRel.IO.IDeviceConnection connection, Modbus.Device.ModbusMaster master, Privilix.Portable.DataModel.StartSingleMode mode)
        {
            string cmd = REGULAR;
            if (mode == Privilix.Portable.DataModel.StartSingleMode.SingleNoMemory)
                cmd = QUICK;

            var set = master.UserStrFunctionCode(connection.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes(cmd));
            if (set != null && set.CustomDataArray != null && set.CustomDataArray.Length > 0)
            {
                string val = Encoding.ASCII.GetString(set.CustomDataArray).ToUpperInvariant();
                switch (val)
                {
                    case REGULAR:
                        return Privilix.Portable.DataModel.StartSingleResult.Single;
                    case QUICK:
                        return Privilix.Portable.DataModel.StartSingleResult.SingleNoMemory;
                    // Any other reply makes the method resend the regular command, ignore that
                    // second reply and report Single.
                    default:
                        master.UserStrFunctionCode(connection.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes(REGULAR));
                        return Privilix.Portable.DataModel.StartSingleResult.Single;
                }
            }
            return Privilix.Portable.DataModel.StartSingleResult.Faulted;
        }

        /// <summary>
        /// Parses the text before the first ';': "VER 3.7" becomes "3.7", split into major 3 and
        /// minor 7, which passes; "VER 4.0" passes on the major alone and "VER 3.6" fails. Mode is
        /// ignored, and a reply without a dot, non-numeric parts or any exception give false.
        /// </summary>
        public bool IsSupported(JalvaRel.IO.IDeviceConnection connection, Modbus.Device.ModbusMaster master, Privilix.Portable.DataModel.StartSingleMode mode)
        {
            try
            {
                var set = master.UserStrFunctionCode(connection.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes(VER));
                if (set != null && set.CustomDataArray != null && set.CustomDataArray.Length > 0)
                {
                    string val = Encoding.ASCII.GetString(set.CustomDataArray).ToUpperInvariant();
                    string[] splitV = val.Split(';');
                    //Поддержка попробуем только для версии 3.7 и последующих
                    if (splitV.Length > 0 && splitV[0].Contains("VER") && splitV[0].Contains(".")) {
                        string[] spArray = splitV[0].Replace("VER", string.Empty).Trim().Split('.');
                        if(spArray.Length > 1)
                        {
                            int verMajor = Convert.ToInt32(spArray[0]);
                            int verMinor = Convert.ToInt32(spArray[1]);
                            if (verMajor > 3)
                                return true;
                            if(verMajor == 3)
                            {
                                if (verMinor >= 7)
                                    return true;
                            }
                        }
                    }
                }
                return false;
            } catch { return false; }
        }
    }
}
