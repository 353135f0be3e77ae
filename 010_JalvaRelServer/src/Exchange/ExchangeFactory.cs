/*
 * Holds a shared, replaceable table of exchange links and writes linked values into Modbus
 * devices. Each ExchangeSource ties a device id to ExchangeItems that map a device register
 * address to a target id. ProcessDevice joins those links with the device's registers from the
 * database and writes each target's latest stored value into its register. The byte-array methods
 * round-trip the whole table through its serialized string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using JalvaRel.Data;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.DB;
using Modbus.Device;
using netExtensionLib.Xml;

namespace JalvaRel.Server.Exchange
{
    public sealed class ExchangeFactory
    {
        public const string DATA_KEY = "EXCHANGEFACTORY";

        /// <summary>
        /// Shared instance; its setter lets a loaded table, such as one from FromByteArray, replace
        /// it.
        /// </summary>
        private static ExchangeFactory factory = new ExchangeFactory();

        public static ExchangeFactory Factory
        {
            get => factory;
            set => factory = value;
        }

        private List<ExchangeSource> _items = new List<ExchangeSource>();

        public List<ExchangeSource> Items
        {
            get => _items;
            set => _items = value;
        }

        public void ProcessDevice(ModbusMaster master,DeviceInfo device)
        {
            try
            {
                // Only the first source with this device id is used; with none, no database query
                // or write happens.
                var find = _items.FirstOrDefault(i => i.SourceId == device.Id);
                if (find == null) return;

                var diagRegisters = SqlCommands.GetSingleDevice(device.Id,
                    SqlCommands.RegisterQueryMode.IgnoreDiagnostic).Registers;

                // Only registers of group 计算变量 whose address has a link are written; other
                // links for the device are ignored.
                var group = from a in diagRegisters
                    join b in find.Items on a.Address equals b.SourceAddress
                    where a.GroupType == GroupType.计算变量
                    select new { a, b };

                foreach (var item in group)
                {
                    // A failure on one register is swallowed so the remaining registers are still
                    // written.
                    try
                    {
                        ComplexValue value = null;

                        value = SqlCommands.GetLastValue((int)item.b.TargetId);
                        // A target with no stored value leaves its register unwritten.
                        if (value == null) continue;

                        // The link's uint address is narrowed to ushort, the Modbus register
                        // address range.
                        RegisterHelper.Write(master, device.Address, value.Value, (ushort)item.b.SourceAddress,
                            item.a.DataType, item.a.A, item.a.B);
                    }
                    catch
                    {
                    }
                }

            }
            catch (Exception exc)
            {
                // OutErrorMessage has an empty body, so an error in the lookup or query ends the
                // call silently.
                OutErrorMessage(exc);
            }
        }

        public bool IsExchangeRegister(uint address, int deviceId)
        {
            // Unlike ProcessDevice, this searches every source with the device id, so a link in
            // any of them counts.
            return _items.Where(i => i.SourceId == deviceId).SelectMany(dd => dd.Items).Any(a => a.SourceAddress == address);
        }

        public byte[] ToByteArray()
        {
            return new UTF8Encoding(true).GetBytes(this.StringSerializeAs());
        }
        public static ExchangeFactory FromByteArray(byte[] data)
        {
            return new UTF8Encoding(true).GetString(data).StringDeserializeAs<ExchangeFactory>();
        }

        private void OutErrorMessage(Exception exc)
        {
        }
    }
}
