using System.ComponentModel;
using System.Xml.Serialization;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Класс представляет коллекцию элементов имен каналов измерения PDAnalyzer3.
    /// </summary>
    public sealed class ChannelNameCollection
    {
        /// <summary>
        /// Инициализирует и возвращает новый экземпляр класса "ChannelNameCollection".
        /// </summary>
        public ChannelNameCollection()
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<ChannelName>();
        }
        /// <summary>
        /// Получает и устанавливает элементы имен каналов.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ChannelName> Items { get; set; }
    }
    /// <summary>
    /// Класс представляет конфигурации элемента имени канала измерения PDAnalyzer3.
    /// </summary>
    public sealed class ChannelName : INotifyPropertyChanged
    {
        private string _name;
        private uint _index;
        private bool _isChecked;
        private string _hint;
        /// <summary>Получает и устанавливает имя канала.</summary>
        /// <returns>Имя канала.</returns>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Notifications are raised even when the value is unchanged.
                _name = value;
                OnPropertyChanged("Name");
            }
        }
        /// <summary>Получает/устанавливает порядковый номер.</summary>
        /// <returns>Порядковый номер.</returns>
        [XmlIgnore]
        public uint Num
        {
            get
            {
                // Num is the 1-based view of Index. Only Index is serialised, so Num is rebuilt
                // from it on load.
                return Index + 1;
            }
            set
            {
                // Num must be at least 1. Setting 0 makes the uint subtraction wrap to
                // uint.MaxValue in an unchecked context.
                _index = value - 1;
                // Index and Num are linked, so both notifications are raised from either setter.
                OnPropertyChanged("Index");
                OnPropertyChanged("Num");
            }
        }
        /// <summary>Получает/устанавливает индекс.</summary>
        /// <returns>Индекс.</returns>
        public uint Index
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                OnPropertyChanged("Index");
                OnPropertyChanged("Num");
            }
        }
        /// <summary>Получает/устанваливает отмечено ли имя канала.</summary>
        /// <returns>Имя канала отмечено или нет.</returns>
        [XmlIgnore]
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
        /// <summary>Получает/устанавливает подсказку при наведении курсора мыши.</summary>
        /// <returns>Подсказка.</returns>
        [XmlIgnore]
        public string Hint
        {
            get
            {
                return _hint;
            }
            set
            {
                _hint = value;
                OnPropertyChanged("Hint");
            }
        }

        /// <summary>Возникает, когда изменится значение свойства.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // CompareExchange with null, null is an atomic read of the handler field, so a
            // concurrent unsubscribe cannot leave a null delegate between the check and the call.
            System.Threading.Interlocked.CompareExchange(ref this.PropertyChanged, null, null)?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
