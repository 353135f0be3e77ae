/*
 * Singleton that sends the ASCII commands "PAUSE;" and "RESUME;" through a Modbus user string
 * function, but only to devices whose Type is in a fixed list; any other device is left alone.
 * Every method swallows exceptions, so a failed send is silent.
 */
using System;
using System.Linq;
using System.Text;
using Modbus.Device;

namespace JalvaRel.Server.DB
{
    public sealed class DevicePauseEngine
    {
        private static readonly DevicePauseEngine current = new DevicePauseEngine();

        private const string PAUSECOMMAND = "PAUSE;";
        private const string RESUMECOMMAND = "RESUME;";

        public static DevicePauseEngine Current
        {
            get
            {
                return current;
            }
        }

        private readonly string[] _devuceTypes = { "ADM9", "TDMM4PDv2" };

        /// <summary>
        /// Lets callers check whether the pause/resume pair applies to a device; any exception,
        /// such as a null device, yields false.
        /// </summary>
        public bool PauseResumeNeeded(DeviceInfo device)
        {
            try
            {
                return _devuceTypes.Any(t => t == device.Type);
            }
            catch
            {
                return false;
            }
        }

        public void Pause(ModbusMaster master, DeviceInfo device)
        {
            try
            {
                if (_devuceTypes.Contains(device.Type))
                {
                    // The command bytes go to the device's own Modbus address.
                    master.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes(PAUSECOMMAND));
                }
            }
            catch { }
        }

        public void Resume(ModbusMaster master, DeviceInfo device)
        {
            try
            {
                if (_devuceTypes.Contains(device.Type))
                {
                    master.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes(RESUMECOMMAND));
                }
            }
            catch { }
        }
    }
}
