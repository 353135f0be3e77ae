/*
 * Groups the localized texts that share one Key; ReportExpressionCollection pools sets by Key and
 * picks one text per culture from their Items. Both setters raise PropertyChanged. Adding to Items
 * raises only that collection's own change events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Jalvarel.Expert.Kernel
{
    public sealed class ReportExpressionSet : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _key;
        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
                OnPropertyChanged("Key");
            }
        }

        private ObservableCollection<ReportExpression> _items = new ObservableCollection<ReportExpression>();
        public ObservableCollection<ReportExpression> Items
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
    }
}
