/*
 * Holds four serial settings (baud rate, parity, data bits and stop bits) as a bindable model and
 * converts them to and from Rs485BdmMainStruct. Each setter stores the value and raises
 * PropertyChanged with the property's name on every assignment, even when the value is unchanged.
 * GetStruct copies all four settings into a new struct, and the struct constructor copies them
 * back through the setters.
 */
using System.ComponentModel;
using JalvaRel.Setup.Standard;

namespace JalvaRel.Devices.BdmMain.Models
{
    public class Rs485 : INotifyPropertyChanged
    {
        /// <summary>
        /// Only the baud rate has an explicit starting value, Speed_115200bps; parity, data bits
        /// and stop bits start at their types' default values.
        /// </summary>
        private UsartBaudRateBdmMainStruct _baudRate = UsartBaudRateBdmMainStruct.Speed_115200bps;
        public UsartBaudRateBdmMainStruct BaudRate
        {
            get { return _baudRate; }
            set
            {
                _baudRate = value;
                OnPropertyChanged("BaudRate");
            }
        }
        private UsartParityBdmMainStruct _parity;
        public UsartParityBdmMainStruct Parity
        {
            get { return _parity; }
            set
            {
                _parity = value;
                OnPropertyChanged("Parity");
            }
        }
        private UsartDataBitsBdmMainStruct _dataBits;
        public UsartDataBitsBdmMainStruct DataBits
        {
            get { return _dataBits; }
            set
            {
                _dataBits = value;
                OnPropertyChanged("DataBits");
            }
        }
        private UsartStopBitsBdmMainStruct _stopBits;
        public UsartStopBitsBdmMainStruct StopBits
        {
            get { return _stopBits; }
            set
            {
                _stopBits = value;
                OnPropertyChanged("StopBits");
            }
        }

        public Rs485BdmMainStruct GetStruct()
        {
            return new Rs485BdmMainStruct()
            {
                BaudRate = BaudRate,
                DataBits = DataBits,
                Parity = Parity,
                StopBits = StopBits
            };
        }
        public Rs485() { }
        /// <summary>
        /// Assigns through the properties, so each one raises PropertyChanged, but no handler can
        /// be attached yet during construction.
        /// </summary>
        public Rs485 (Rs485BdmMainStruct st)
        {
            BaudRate = st.BaudRate;
            DataBits = st.DataBits;
            Parity = st.Parity;
            StopBits = st.StopBits;
        }
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
