/*
 * Holds an observable collection of routes together with an integer Version.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalvaRel.Server.Routes
{
    public class RouteList : INotifyPropertyChanged
    {
        private ObservableCollection<Route> _routes = new ObservableCollection<Route>();
        public ObservableCollection<Route> Routes
        {
            get => _routes;
            // Replacing the collection raises no PropertyChanged, so anything bound to the old
            // collection keeps seeing it.
            set => _routes = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int Version { get; set; }
    }
}
