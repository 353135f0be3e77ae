using System.ComponentModel;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Класс схемы
    /// </summary>
    public sealed class Schematic : INotifyPropertyChanged
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя схемы
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        private string _name;

        /// <summary>
        /// выписка о схеме
        /// </summary>
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        private string _description;

        /// <summary>
        /// Симловое представление арены (после магических преобразований из формата xaml)
        /// </summary>
        /// <remarks>
        /// При первом определении значения, путем присвоения в значение свойства "оригинального"
        /// формата xaml - сохранит (запомнит) значение свойства <see cref="Schematic.Original"/>
        /// </remarks>
        public byte[] Data
        {
            get { return _data; }
            set
            {
                // The first non-null value assigned is kept as Original; later assignments change
                // only Data. Data raises no change notification.
                _data = value;
                if (_original == null)
                {
                    _original = _data;
                }
            }
        }

        private byte[] _data;

        /// <summary>
        /// Оригинальное сиволвьное представление арены формата xaml
        /// </summary>
        public byte[] Original
        {
            // Read-only. It holds the same array as the first Data, so changes to that array's
            // contents show in both.
            get { return _original; }
        }

        private byte[] _original;

        /// <summary>
        /// Тег
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set
            {
                _tag = value;
                OnPropertyChanged("Tag");
            }
        }

        private object _tag;

        /// <summary>
        /// Событие изменения свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Действия о изменении значения свойства
        /// </summary>
        /// <param name="propertyName">Имя свойства</param>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
