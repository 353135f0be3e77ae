/*
 * Redirect settings: an active connection target, a channel server and a list of channels, each
 * channel with its own adapter address, port, channel number, title and password. Only the enable
 * switches raise PropertyChanged, so bindings see changes to those switches but not to the other
 * properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DALNORIO.Data
{
    public class DALNORIOChannel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the name of the calling property, so the
        /// setters call this with no argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged();  } }
        public string ServerAdapter { get; set; } = "0.0.0.0";
        public int ServerAdapterPort { get; set; } = 2779;
        public uint ServerAdapterChannel { get; set; } = 1;
        public string Title { get; set; }
        public string Password { get; set; }

    }
    public class DALNORIORedirectSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private bool _activeConnectionEnabled = false;
        public bool ActiveConnectionEnabled { get => _activeConnectionEnabled; set { _activeConnectionEnabled = value; OnPropertyChanged(); } }
        public string ActiveConnectionHost { get; set; } = "127.0.0.1";
        public int ActiveConnectionPort { get; set; } = 2778;
        public uint ActiveConnectionChannel { get; set; } = 1;
        public string Localhost { get; set; } = "127.0.0.1";
        public string Password { get; set; }
        private bool _channelServerEnabled = false;
        public bool ChannelServerEnabled { get => _channelServerEnabled; set { _channelServerEnabled = value; OnPropertyChanged(); } }
        public string ChannelServer { get; set; } = "0.0.0.0";
        public int ChannelServerPort { get; set; } = 2778;
        /// <summary>
        /// The ObservableCollection raises its own events when channels are added or removed, but
        /// assigning a new collection raises none.
        /// </summary>
        public ObservableCollection<DALNORIOChannel> Channels { get; set; } = new ObservableCollection<DALNORIOChannel>();

    }
}
