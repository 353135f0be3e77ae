/*
 * Sends text commands to a device through a Modbus master's user string function and reports
 * whether a folder add or remove command succeeded. Each command and reply is converted with the
 * Windows-1251 code page, and any reply containing "ERROR" in any letter case counts as failure.
 */
using System;
using System.Text;

namespace JalvaRel.Server.Folders
{
    public static class FolderFactory
    {
        private static readonly Encoding encoding = Encoding.GetEncoding("Windows-1251");

        /// <summary>
        /// Throws rather than returning null when the device gives no reply or an empty one, so
        /// callers only ever get a non-empty reply.
        /// </summary>
        public static string Send(Modbus.Device.ModbusMaster master, byte address, string command)
        {
            byte[] cmdB = encoding.GetBytes(command.Trim());
            Modbus.Message.UserStrFunctionData result = master.UserStrFunctionCode(address, cmdB);
            if (result == null)
                throw new Exception("Device is not responding!");
            string resp = encoding.GetString(result.CustomDataArray);
            if (string.IsNullOrEmpty(resp))
                throw new Exception("Empty response!");
            return resp;
        }

        private static bool IsError(this string text)
        {
            return text.ToUpperInvariant().Contains("ERROR");
        }

        public static bool Remove(Modbus.Device.ModbusMaster master, byte address, string folder)
        {
            if (Send(master, address, $"REMOVEDIR \"{folder}\";").IsError())
                return false;
                    return true;
                }

        public static bool Add(Modbus.Device.ModbusMaster master, byte address, string folder)
        {
            if (Send(master, address, $"ADDDIR \"{folder}\";").IsError())
                return false;
                return true;
            }
    }
}
