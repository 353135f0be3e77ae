/*
 * Sends text commands to a device through the Modbus user string function and uses them to create
 * or remove folders on it. Send encodes the trimmed command in Windows-1251, decodes the reply the
 * same way, and throws when there is no reply or the text is empty. Add and Remove quote the
 * folder name, end the command with a semicolon, and return false when the reply contains "ERROR".
 */
using Modbus.Device;
using System;
using System.Text;

namespace JalvaRel.Server.Folders
{
    public static class FolderFactory
    {
        public static string Send(ModbusMaster master, byte address, string command)
        {
            var data = encoding.GetBytes(command.Trim());
            var response = master.UserStrFunctionCode(address, data);

            // A null response means the device gave no answer; the exception is not caught by Add
            // or Remove, so it reaches their callers.
            if (response == null)
            {
                throw new Exception("Device is not responding!");
            }

            var text = encoding.GetString(response.CustomDataArray);

            if(string.IsNullOrEmpty(text))
            {
                throw new Exception("Empty response!");
            }

            return text;
        }

        /// <summary>
        ///  "ERROR 001 File exists";
        /// </summary>
        static bool IsError(this string text)
        {
            // The match is case-insensitive and can be anywhere in the text, so a reply like
            // "error 001 ..." counts as a failure.
            return (text.ToUpperInvariant().Contains("ERROR"));
        }

        public static bool Remove(ModbusMaster master, byte address, string folder)
        {
            var text = Send(master, address, $"REMOVEDIR \"{folder}\";");

            if(IsError(text))
            {
                return false;
            }

            return true;
        }

        public static bool Add(ModbusMaster master, byte address, string folder)
        {
            var text = Send(master, address, $"ADDDIR \"{folder}\";");

            if (IsError(text))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///  ANSI = Windows 1251
        /// </summary>
        private static readonly Encoding encoding = Encoding.GetEncoding("Windows-1251");
    }
}
