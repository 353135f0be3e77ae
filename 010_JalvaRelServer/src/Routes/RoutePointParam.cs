/*
 * Holds one keyed route-point parameter, a numeric key with a display name and a text value, and
 * raises a change notification whenever any of the three is set.
 */
using System.ComponentModel;

namespace JalvaRel.Server.Routes
{
    public class RoutePointParam : INotifyPropertyChanged
    {
        private int _key;
        private string _value;
        private string _name;

        /// <summary>
        /// RoutePointParamList looks parameters up by this key.
        /// </summary>
        public int Key
        {
            get => _key;
            set
            {
                _key = value;
                OnPropertyChanged("Key");
            }
        }

        public string Value
        {
            get => _value; set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        #endregion // INotifyPropertyChanged Members

        /// <summary>
        /// Returns a new instance with the same three values; handlers attached to PropertyChanged
        /// stay with the original.
        /// </summary>
        public RoutePointParam Clone() => new RoutePointParam()
        {
            Name = Name,
            Key = Key,
            Value = Value
        };

        /// <summary>
        /// For example Name "Alarm level (1-7)", Key 3 and Value "0" give "Alarm level (1-7) (3):
        /// 0".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1}): {2}", Name, Key, Value);
        }
    }
}
