using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Security
{
    /// <summary>
    /// A fingerprint of this machine: a SHA-256 hex digest of its machine name, processor count,
    /// operating system and (where the system has one) its machine id.
    /// </summary>
    public static class FingerPrint
    {
        private static string _value;

        public static string Value()
        {
            if (_value != null)
                return _value;

            var source = new StringBuilder()
                .Append(Environment.MachineName).Append('|')
                .Append(Environment.ProcessorCount).Append('|')
                .Append(Environment.OSVersion.Platform).Append('|')
                .Append(ReadMachineId());
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source.ToString()));
                _value = BitConverter.ToString(hash).Replace("-", "");
            }
            return _value;
        }

        private static string ReadMachineId()
        {
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(path))
                        return File.ReadAllText(path).Trim();
                }
                catch
                {
                }
            }
            return string.Empty;
        }
    }
}
