using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Privilix.Portable.Battery
{
    /// <summary>
    /// The satellites of one navigation system. The skyplot binds to it, and the satellite window updates
    /// it in place, so the list is observable and the used count raises PropertyChanged.
    /// </summary>
    public class SateliteGroup : INotifyPropertyChanged
    {
        private int _usedSatelites;

        public SateliteGroupType Group { get; set; }

        public int UsedSatelites
        {
            get { return _usedSatelites; }
            set
            {
                _usedSatelites = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsedSatelites)));
            }
        }

        public ObservableCollection<Satelite> Items { get; } = new ObservableCollection<Satelite>();

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
