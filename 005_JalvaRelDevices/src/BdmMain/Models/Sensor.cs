/*
 * Bindable model of one temperature sensor, converted to and from TemperatureSensorBdmMainStruct.
 * The struct carries only X and Y, so Z is set to 0 when reading and is dropped when writing.
 */
using JalvaRel.Setup.Standard;
using System.ComponentModel;

namespace JalvaRel.Devices.BdmMain.Models
{
    public class Sensor : INotifyPropertyChanged
    {
        private byte _modbusAddress;
        private ushort _serialNo;

        public byte ModbusAddress { get => _modbusAddress; set { _modbusAddress = value; OnPropertyChanged(nameof(ModbusAddress)); } }
        public ushort SerialNo { get => _serialNo; set { _serialNo = value; OnPropertyChanged(nameof(SerialNo)); } }
        private Coordinates _coordinates = new Coordinates();
        public Coordinates Coordinates { get => _coordinates; set { _coordinates = value; OnPropertyChanged(nameof(Coordinates)); } }
            private PhaseEnumBdmMainStruct _phase;
        public PhaseEnumBdmMainStruct Phase { get => _phase; set { _phase = value; OnPropertyChanged(nameof(Phase)); } }

        public Sensor()
        { }

        /// <summary>
        /// Each assignment goes through a setter and raises PropertyChanged, although nothing can
        /// be subscribed yet inside the constructor.
        /// </summary>
        public Sensor(TemperatureSensorBdmMainStruct st)
        {
            ModbusAddress = st.ModbusAddress;
            SerialNo = st.SerialNo;
            // Here X and Y are flat fields of the struct, unlike SlaveDevice, which converts a
            // nested coordinates struct.
            this.Coordinates = new Coordinates(st.X, st.Y, 0);
            Phase = st.Phase;
        }

        /// <summary>
        /// A round trip keeps the address, serial number, phase, X and Y.
        /// </summary>
        public TemperatureSensorBdmMainStruct GetStruct()
        {
            return new TemperatureSensorBdmMainStruct() {
                ModbusAddress = this.ModbusAddress,
                Phase = this.Phase,
                SerialNo = this.SerialNo,
                X = Coordinates.X,
                Y = Coordinates.Y
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
