/*
 * A named, scheduled set of device commands that raises change notifications for bound views.
 * GotToExecute combines IsEnabled, a non-empty Commands collection and the time since LastTime
 * compared with Interval. The interval is stored as ticks so that it survives XML serialization,
 * while LastTime is not serialized.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace JalvaRel.Server.Exchange
{
    /// <summary>
    /// Предоставляет группу команд устройства
    /// </summary>
    public sealed class CommandPool : INotifyPropertyChanged
    {
        /// <summary>
        /// Имя группы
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

        /// <summary>
        /// Включить выполнение группы
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set 
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Пулинг команд
        /// </summary>
        [XmlIgnore]
        public bool GotToExecute
        {
            // Example with the default one-minute Interval: 30 seconds after LastTime this returns
            // false and 61 seconds after it returns true. At exactly 60 seconds it is still false
            // because the comparison is strict.
            get
            {
                if (!IsEnabled)
                {
                    return false;
                }

                if (_commands.Count == 0)
                {
                    return false;
                }

                return DateTime.Now - _lastTime > Interval;
            }
        }

        /// <summary>
        /// Последнее время остановки
        /// </summary>
        [XmlIgnore]
        public DateTime LastTime
        {
            // Stamped by CommandInterface after each run. It starts at construction time, so a new
            // or deserialized pool waits a full interval before its first run.
            get { return _lastTime; }
            set { _lastTime = value; }
        }

        /// <summary>
        /// Интервал между запусками
        /// </summary>
        public long IntervalTicks
        {
            // The serialized form of Interval; setting it directly raises no PropertyChanged.
            get { return _intervalTicks; }
            set { _intervalTicks = value; }
        }

        [XmlIgnore]
        public TimeSpan Interval
        {
            // Reads and writes the same _intervalTicks field as IntervalTicks, so the two
            // properties always agree.
            get { return TimeSpan.FromTicks(_intervalTicks); }
            set
            {
                _intervalTicks = value.Ticks;
                OnPropertyChanged("Interval");
            }
        }

        /// <summary>
        /// Представляет команды устройств
        /// </summary>
        public ObservableCollection<DeviceCommand> Commands
        {
            get { return _commands; }
            set { _commands = value; }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        private string _name = "Command";

        private bool _isEnabled = true;

        private DateTime _lastTime = DateTime.Now;

        private long _intervalTicks = TimeSpan.FromMinutes(1).Ticks;

        private ObservableCollection<DeviceCommand> _commands = new ObservableCollection<DeviceCommand>();
    }
}
