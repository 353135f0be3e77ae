/*
 * Wraps an observable list of TypeDescription items; replacing Items through its setter raises no
 * notification, as this class does not implement INotifyPropertyChanged.
 */
using System.Collections.ObjectModel;

namespace Jalvarel.Expert.Kernel
{
    public class TypeDescriptionCollection
    {
        ObservableCollection<TypeDescription> _items = new ObservableCollection<TypeDescription>();
        public ObservableCollection<TypeDescription> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
            }
        }
    }
}
