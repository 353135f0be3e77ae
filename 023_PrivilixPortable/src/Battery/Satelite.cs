using System.ComponentModel;

namespace Privilix.Portable.Battery
{
    /// <summary>
    /// One satellite seen by the device: its number, position in the sky (degrees) and signal level.
    /// The satellite window changes these in place, so each raises PropertyChanged.
    /// </summary>
    public class Satelite : INotifyPropertyChanged
    {
        private int _elevation;
        private int _azimuth;
        private int _signal;
        private bool _isActive;

        public int Id { get; set; }

        public int Elevation
        {
            get { return _elevation; }
            set { _elevation = value; OnPropertyChanged(nameof(Elevation)); }
        }

        public int Azimuth
        {
            get { return _azimuth; }
            set { _azimuth = value; OnPropertyChanged(nameof(Azimuth)); }
        }

        public int Signal
        {
            get { return _signal; }
            set { _signal = value; OnPropertyChanged(nameof(Signal)); }
        }

        /// <summary>
        /// The satellite is used in the position fix.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; OnPropertyChanged(nameof(IsActive)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
