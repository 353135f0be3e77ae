/*
 * One named entry in the folder-join settings; it raises PropertyChanged whenever Name is
 * assigned, so bound views refresh, and it shows its name through ToString, which is "~" until
 * set.
 */
using System.ComponentModel;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Описывает одну строку в настройках объединения папок
    /// </summary>
    public sealed class FolderJoin : INotifyPropertyChanged
    {
        private string _name = "~";

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // Raised on every assignment, including one that does not change the value.
                OnPropertyChanged("Name");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // PropertyChanged оповещает систему, что значение свойства изменилось
        private void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
