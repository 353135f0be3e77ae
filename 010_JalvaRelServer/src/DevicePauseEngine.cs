/*
 * Sends the text commands "PAUSE;" and "RESUME;" through the Modbus master, but only to devices
 * whose type is one of the two listed; other types get nothing. Failures, including a null device,
 * are caught and ignored.
 */
using Modbus.Device;
using System;
using System.Text;
using System.Linq;

namespace JalvaRel.Server.DB
{
    public sealed class DevicePauseEngine
    {
        static readonly DevicePauseEngine current = new DevicePauseEngine();

        const string PAUSECOMMAND = "PAUSE;";
        const string RESUMECOMMAND = "RESUME;";

        /// <summary>
        /// Exact, case-sensitive names of the types that get the pause and resume commands.
        /// </summary>
        readonly string[] _devuceTypes = new string[] { "ADM9", "TDMM4PDv2" };

        public static DevicePauseEngine Current { get { return current; } }

        public bool PauseResumeNeeded(DeviceInfo device)
        {
            try
            {
                // Lets callers decide up front; Pause and Resume repeat the same check.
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
                    // The reply is not checked, so a device that ignores the command looks the
                    // same as one that obeyed it.
                    master.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes(PAUSECOMMAND));
                }
            }
            catch
            {

            }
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
            catch
            {

            }
        }
    }
}
