/*
 * Holds a replaceable collection of SettingsItem objects and looks up typed values by key.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using netExtensionLib.Xml;
using System.Linq;

namespace Jalvarel.Expert.Kernel
{
    public class SubsystemSettings : INotifyPropertyChanged
    {
        #region Public Properties

        public ObservableCollection<SettingsItem> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
                OnPropertyChanged("Items");
            }
        }

        #endregion
        #region Public Methods

        public T GetValue<T>(string key)
        {
            // The key match is exact and ordinal; with duplicate keys the first item in the
            // collection wins.
            var item = _items.FirstOrDefault(i => i.Key == key);
            if (item != null)
            {
                // The cast unboxes Value, so T must match the item's Type exactly: an item of Type
                // Double read as GetValue<int> throws InvalidCastException, while a missing key
                // gives default(T), such as 0 or null.
                return (T)item.Value;
            }
            return default(T);
        }

        #endregion

        #region Private Members

        ObservableCollection<SettingsItem> _items = new ObservableCollection<SettingsItem>();
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
