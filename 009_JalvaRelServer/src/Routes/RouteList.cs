/*
 * Holds a collection of routes together with a version number, and declares a property-changed
 * event that subclasses can raise through the protected virtual helper.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Ionic.Zip;

namespace JalvaRel.Server.Routes
{
    public class RouteList : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty collection, so Routes is non-null until a caller assigns a different
        /// collection; the setter swaps the whole instance and raises no event.
        /// </summary>
        private ObservableCollection<Route> _routes = new ObservableCollection<Route>();
        public ObservableCollection<Route> Routes
        {
            get { return _routes; }
            set { _routes = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int Version { get; set; }

    }
}
