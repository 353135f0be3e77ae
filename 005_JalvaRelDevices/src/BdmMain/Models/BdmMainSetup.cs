/*
 * Turns a fixed-size BDMMain setup block into editable observable lists and back. The constructor
 * drops empty slots, so the lists hold only used entries. Check enforces the slot counts of the
 * block and unique addresses among active slave devices. GetBdmSetupStruct fills a fresh zeroed
 * block from the lists in list order, so Check guards the lengths it writes into the block's
 * arrays.
 */
using JalvaRel.Data;
using JalvaRel.Setup.Standard;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace JalvaRel.Devices.BdmMain.Models
{
    /// <summary>
    /// The BDMMain setup block as the pages edit it: the RS-485 port, the scheme elements and texts,
    /// the slave devices and the temperature sensors. Empty slots of the block are left out.
    /// </summary>
    public class BdmMainSetup
    {
        public BdmMainSetup(SetBdmMainStruct st)
        {
            Rs485 = new Rs485(st.Rs485);
            Elements = new ObservableCollection<Element>(st.Elements.Where(e => e.Type != ElementTypeBdmMainStruct.None).Select(e => new Element(e)));
            // A text slot counts as used when any of its 60 bytes (three lines of 20) is non-zero,
            // so a slot with three all-zero lines is dropped.
            Texts = new ObservableCollection<TextElement>(st.Texts.Where(t => t.TextUp.Concat(t.TextCenter).Concat(t.TextDown).Any(b => b != 0)).Select(t => new TextElement(t)));
            // The type is compared as a raw byte because the empty-slot marker 0xFF is not a
            // member of the enum.
            SlaveDevices = new ObservableCollection<SlaveDevice>(st.SlaveDevices.Where(d => (byte)d.Type != 0xFF).Select(d => new SlaveDevice(d)));
            // Modbus address 0 marks an unused sensor slot.
            Sensors = new ObservableCollection<Sensor>(st.Sensors.Where(s => s.ModbusAddress != 0).Select(s => new Sensor(s)));
        }

        public Rs485 Rs485 { get; }

        public ObservableCollection<Element> Elements { get; }

        public ObservableCollection<TextElement> Texts { get; }

        public ObservableCollection<SlaveDevice> SlaveDevices { get; }

        public ObservableCollection<Sensor> Sensors { get; }

        /// <summary>
        /// Throws when the setup does not fit the block or two active slave devices share a Modbus
        /// address.
        /// </summary>
        public void Check()
        {
            if (Elements.Count > SetBdmMainStruct.ElementCount || Texts.Count > SetBdmMainStruct.TextCount
                || SlaveDevices.Count > SetBdmMainStruct.SlaveDeviceCount || Sensors.Count > SetBdmMainStruct.SensorCount)
                throw new Exception("Too many items for the BDMMain setup");
            // Inactive devices may share an address. For example, two active devices at address 5
            // form a group of two, and Check throws naming address 5.
            var same = SlaveDevices.Where(d => d.IsActive).GroupBy(d => d.ModbusAddress).FirstOrDefault(g => g.Count() > 1);
            if (same != null)
                throw new Exception($"Modbus address {same.Key} is used by more than one slave device");
        }

        public SetBdmMainStruct GetBdmSetupStruct()
        {
            // Builds the block from an all-zero buffer of the struct's marshalled size. Elements,
            // texts and sensors past the list lengths then stay None, all-zero and address 0,
            // which the constructor reads back as empty. The CRC is left at zero here.
            var st = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(SetBdmMainStruct))].Deserialize<SetBdmMainStruct>();
            st.Rs485 = Rs485.GetStruct();
            for (int i = 0; i < Elements.Count; i++)
                st.Elements[i] = Elements[i].GetStruct();
            for (int i = 0; i < Texts.Count; i++)
                st.Texts[i] = Texts[i].GetStruct();
            // Unlike the other arrays, every slave slot is written. Slots past the list get type
            // 0xFF, because zero is TDMM3BMV2, a real type.
            for (int i = 0; i < st.SlaveDevices.Length; i++)
                st.SlaveDevices[i] = i < SlaveDevices.Count ? SlaveDevices[i].GetStruct() : new SlaveDeviceBdmMainStruct() { Type = (SlaveTypeBdmMainStruct)0xFF };
            for (int i = 0; i < Sensors.Count; i++)
                st.Sensors[i] = Sensors[i].GetStruct();
            return st;
        }
    }
}
