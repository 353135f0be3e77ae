/*
 * UDP discovery settings: the adapter to bind, the server and request ports, and a Bluetooth
 * discovery switch. Only IsEnabled raises PropertyChanged; the other properties change without
 * notice.
 */
using System.ComponentModel;

namespace DALNORIO.Data
{
    public class DALNORIOUdpDiscover : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private bool _isEnabled = false;
        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }
        public string AdapterIP { get; set; } = "0.0.0.0";
        public int UDPServerPort { get; set; } = 1025;
        public int UDPRequestPort { get; set; } = 1025;
        public bool IsBluetoothDiscoveryEnabled { get; set; } = false;
    }
}
