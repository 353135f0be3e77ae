/*
 * Bindable model of one slave device, converted to and from SlaveDeviceBdmMainStruct. Each
 * property setter raises PropertyChanged. GetStruct and the struct constructor map the fields one
 * to one, except that IsActive is a bool here and a byte in the struct.
 */
using JalvaRel.Setup.Standard;
using System;
using System.ComponentModel;

namespace JalvaRel.Devices.BdmMain.Models
{
    public class SlaveDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// A new device starts with the raw value 0xFF cast to the enum, not the enum's zero value.
        /// </summary>
        private SlaveTypeBdmMainStruct _type = (SlaveTypeBdmMainStruct)0xFF;
        private Rs485 _rs485Setup = new Rs485();
        private bool _isActive;
        private byte _modbusAddress;
        private ModbusTypesBdmMainStruct _modbusType;
        private Coordinates _coordinates = new Coordinates();
        private ushort _pollingInterval;

        public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        public SlaveTypeBdmMainStruct Type { get => _type; set { _type = value; OnPropertyChanged(nameof(Type)); } }
        public byte ModbusAddress { get => _modbusAddress; set { _modbusAddress = value; OnPropertyChanged(nameof(ModbusAddress)); } }
        public ModbusTypesBdmMainStruct ModbusType { get => _modbusType; set { _modbusType = value; OnPropertyChanged(nameof(ModbusType)); } }
        public Coordinates Coordinates { get => _coordinates; set { _coordinates = value; OnPropertyChanged(nameof(Coordinates)); } }
        public ushort PollingInterval { get => _pollingInterval; set { _pollingInterval = value; OnPropertyChanged(nameof(PollingInterval)); } }

        public SlaveDeviceBdmMainStruct GetStruct()
        {
            return new SlaveDeviceBdmMainStruct()
            {
                Coordinates = Coordinates.GetStruct(),
                IsActive = IsActive ? (byte)1 : (byte)0,
                ModbusAddress = ModbusAddress,
                ModbusType = ModbusType,
                Type = Type,
                PollingInterval = PollingInterval
            };
        }
        public SlaveDevice()
        {

        }

        public SlaveDevice(SlaveDeviceBdmMainStruct st)
        {
            // Coordinates are built as a new object from the nested struct.
            Coordinates = new Coordinates(st.Coordinates);
            // Only the byte 1 reads as active. For example, 2 or 0xFF reads as inactive, and a
            // later GetStruct then writes 0.
            IsActive = st.IsActive == 1;
            ModbusAddress = st.ModbusAddress;
            ModbusType = st.ModbusType;
            Type = st.Type;
            PollingInterval = st.PollingInterval;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
