/*
 * Holds one named group of DeviceCommand entries and decides when it is due. GotToExecute is true
 * for an enabled, non-empty pool once more than Interval has passed since LastTime, and
 * CommandInterface sets LastTime after each run. Interval is stored as IntervalTicks, the form
 * serialization keeps, while the XmlIgnore members exist only at runtime.
 */
using System;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;

namespace JalvaRel.Server.Exchange
{
    /// <summary>
    /// Represents a container of command that must be executed periodically
    /// </summary>
    public sealed class CommandPool : INotifyPropertyChanged
    {
        private string _name = "Command";

        public string Name
        {
            get { return _name; }
            set { _name = value;OnPropertyChanged("Name"); }
        }

        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value;OnPropertyChanged("IsEnabled"); }
        }

        [XmlIgnore]
        public bool GotToExecute
        {
            get 
            { 
                if(_isEnabled == false) return false;
                if(_commands.Count == 0) return false;
                // Strictly greater: with the default one-minute interval, a pool whose LastTime is
                // 10:00:00 becomes due just after 10:01:00.
                return (DateTime.Now - _lastTime) > Interval;
            }
        }

        /// <summary>
        /// Starts at construction time and, being XmlIgnore, restarts on deserialization, so a new
        /// or loaded pool first waits one full Interval.
        /// </summary>
        private DateTime _lastTime = DateTime.Now;

        [XmlIgnore]
        public DateTime LastTime
        {
            get { return _lastTime; }
            set { _lastTime = value; }
        }

        /// <summary>
        /// Defaults to one minute; this tick count is what gets serialized for Interval.
        /// </summary>
        private long _intervalTicks = TimeSpan.FromMinutes(1).Ticks;

        public long IntervalTicks
        {
            get { return _intervalTicks; }
            set { _intervalTicks = value; }
        }

        [XmlIgnore]
        public TimeSpan Interval
        {
            get { return TimeSpan.FromTicks(_intervalTicks); }
            // Only this setter raises a change notification for the interval; setting
            // IntervalTicks raises none.
            set { _intervalTicks = value.Ticks; OnPropertyChanged("Interval"); }
        }

        private ObservableCollection<DeviceCommand> _commands = new ObservableCollection<DeviceCommand> {};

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
    }
}
