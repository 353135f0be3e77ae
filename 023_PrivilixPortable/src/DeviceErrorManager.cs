/*
 * Turns a device status register into text messages, using per-device bit rules read from
 * deviceerrormessages.xml next to the executing assembly. For a device type, the first rule set
 * whose supported devices include it is used. GetErrorMessage reads that register over Modbus,
 * GetMessage decodes a value the caller has already read, and GetAddress gives the register number
 * so callers can read it themselves. An unknown device type gives an empty list or null.
 */
using Modbus.Device;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalvaRel.IO.Core;
using JalvaRel.Data.Common.Tools;
using System.Windows.Controls;
using System.IO;
using System.Xml.Serialization;
using netExtensionLib.Xml;
using System.Reflection;
using System.Windows.Markup;

namespace Privilix.Portable
{
    public static class DeviceErrorManager
    {
        public static IEnumerable<string> GetErrorMessage(ModbusMaster master, byte slaveAddress, string deviceType, params int[] ignoreBits)
        {
            var result = new List<string>();

            var reg = resolvers.Items
                .FirstOrDefault(i => i.SupportedDevices.Contains(deviceType));

            if (reg != null)
            {
                // The configured register number is one-based, so one is subtracted for the Modbus
                // read. Only the single register requested is used, and its 16 bits fill the
                // BitArray; for example, a value of 5 sets bits 0 and 2.
                var s = new BitArray(BitConverter.GetBytes(master.ReadHoldingRegisters(slaveAddress, (ushort)(reg.Register - 1), 1)[0]));

                // Rules with no messages or with a bit outside 0 to 15 are skipped, which keeps
                // the BitArray index in range.
                foreach (var item in reg.Messages.Where(m => m.Messages.Count > 0 && m.Bit >= 0 && m.Bit < 16))
                {
                    if (s[item.Bit])
                    {
                        // A null ignore list ignores nothing.
                        if (ignoreBits != null && ignoreBits.Contains(item.Bit)) continue;

                        var text = item.GetText();
                        if (!string.IsNullOrEmpty(text))
                            result.Add(text);
                    }
                }
            }

            return result;
        }

        public static ushort? GetAddress(string deviceType)
        {
            var reg = resolvers.Items
                .FirstOrDefault(i => i.SupportedDevices.Contains(deviceType));

            // This is the one-based number as configured, not the zero-based offset
            // GetErrorMessage reads from.
            return reg != null
                ? (ushort)reg.Register
                : null;
        }

        public static List<string> GetMessage(string deviceType, ushort value)
        {
            List<string> result = new List<string>();

            var reg = resolvers.Items.FirstOrDefault(i => i.SupportedDevices.Contains(deviceType));

            if (reg != null)
            {
                var a = new BitArray(BitConverter.GetBytes(value));
                foreach (var item in reg.Messages.Where(m => m.Messages.Count > 0 && m.Bit >= 0 && m.Bit < 16))
                {
                    if (a[item.Bit])
                    {
                        var text = item.GetText();
                        // Unlike GetErrorMessage, a text produced by several set bits is added
                        // only once.
                        if (!string.IsNullOrEmpty(text) && !result.Contains(text))
                            result.Add(text);
                    }
                }
            }

            return result;
        }

		private static DeviceConditionResolvers GetResolvers()
		{
			try
			{
				var fi = new FileInfo(Path.Combine(new string[] { Assembly.GetExecutingAssembly().Location }));

				// If reading or parsing fails, the catch returns an empty resolver set, so every
				// lookup finds no device.
				return SerializationExtension.FileDeserializeAs<DeviceConditionResolvers>(Path.Combine(fi.DirectoryName, "deviceerrormessages.xml"));
			}
			catch { return new DeviceConditionResolvers(); }
		}

		private static DeviceConditionResolvers resolvers = GetResolvers();
    }
}
