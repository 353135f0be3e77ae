using System.Collections.ObjectModel;
using System.ComponentModel;
using JalvaRel.Data;
using Jalvarel.Expert.Kernel;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Элемент окна настройки диагностики.
    /// </summary>
    public class SubDevice : INotifyPropertyChanged
    {
        private bool _isChecked;
        /// <summary>
        /// Both collections are readonly and created once. Callers fill them and never replace
        /// them.
        /// </summary>
        private readonly ObservableCollection<StandAloneBinding> _initialBindings
            = new ObservableCollection<StandAloneBinding>();
        private readonly ObservableCollection<Subsystem> _rules
            = new ObservableCollection<Subsystem>();

        /// <summary>
        /// Создает первоначальный экземпляр объекта.
        /// </summary>
        /// <param name="owner">Объект-владелец устройства.</param>
        public SubDevice(SubObject owner)
        {
            // Owner is assigned only here because its setter is private, so a device keeps the
            // SubObject it was created with. A null owner is accepted without a check.
            Owner = owner;
        }

        /// <summary>
        /// Первоначальные привязки.
        /// </summary>
        public ObservableCollection<StandAloneBinding> InitialBindings
        {
            get { return _initialBindings; }
        }

        /// <summary>
        /// Имя первоначальной группы подсистемы.
        /// </summary>
        public string InitialGroup { get; set; }

        /// <summary>
        /// Указывает, есть ли изменения.
        /// </summary>
        public bool HasChanges { get; set; }

        /// <summary>
        /// Объект-владелец устройства.
        /// </summary>
        public SubObject Owner { get; private set; }

        /// <summary>
        /// Ключ устройства.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Указывает, отмечено ли устройство.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            // IsChecked is the only property that notifies. Name, Id and the other setters raise
            // no PropertyChanged.
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Правила.
        /// </summary>
        public ObservableCollection<Subsystem> Rules
        {
            get { return _rules; }
        }

        /// <summary>
        /// Имя устройства.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Устройство не находится на объекте.
        /// </summary>
        public bool IsVirtual { get; set; }

        /// <summary>
        /// Тип устройства.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Серийный номер устройства.
        /// </summary>
        public long DeviceUniqueNumber { get; set; }

        /// <summary>
        /// Событие изменения параметров устройства.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызывает событие PropertyChanged.
        /// </summary>
        /// <param name="propertyName">Имя параметра.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null check skips raising the event when nothing is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Возвращает строковое представление устройства.
        /// </summary>
        /// <returns>Имя устройства.</returns>
        public override string ToString()
        {
            // Returns null when Name was never set.
            return Name;
        }
    }
}
