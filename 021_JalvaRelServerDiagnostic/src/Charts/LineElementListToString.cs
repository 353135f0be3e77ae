/*
 * Holds an observable list of LineElement items, each carrying a distance in meters. Setting
 * Meters raises a property-change notification, so both the list and each element's distance can
 * be bound and watched.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public class LineElementCollection
    {
        private System.Collections.ObjectModel.ObservableCollection<LineElement> _elements=
            new System.Collections.ObjectModel.ObservableCollection<LineElement>();
        public LineElementCollection()
        {
            
        }

        /// <summary>
        /// Sorts by Meters ascending only here; items added later, or Meters edited afterwards,
        /// leave the order unchanged.
        /// </summary>
        public LineElementCollection(IEnumerable<LineElement> items)
        {
            _elements = new System.Collections.ObjectModel.ObservableCollection<LineElement>(items.OrderBy(i=>i.Meters));
        }
        public System.Collections.ObjectModel.ObservableCollection<LineElement> Elements
        {
            get { return _elements; }
            set { _elements = value; }
        }
    }

    public class LineElement: INotifyPropertyChanged
    {
        /// <summary>
        /// A new element starts at 100 meters.
        /// </summary>
        private double _meters=100.0;
        public double Meters
        {
            get { return _meters; }
            set
            {
                _meters = value;
                OnPropertyChanged("Meters");
            }
        }

        /// <summary>
        /// Every element shows the same resource text, whatever its distance.
        /// </summary>
        public override string ToString()
        {
            return Server.Diagnostic.Tools.Properties.Resources.CableJoint;
        }

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion


    }
}
