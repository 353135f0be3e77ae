using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// A stage of a test template: while the test voltage is in VoltageRange the charge must stay at or below Value
    /// (pC); above it the charge gets State. Status and Time tell how the stage went in the running test.
    /// </summary>
    public class OnlineTestThreshold : INotifyPropertyChanged, IComparable<OnlineTestThreshold>
    {
        private OnlineTestThresholdStatus _status;
        private DateTime? _started;
        private DateTime? _ended;

        public event PropertyChangedEventHandler PropertyChanged;

        public int State { get; set; }

        public OnlineTestRange VoltageRange { get; set; } = new OnlineTestRange();

        public double Value { get; set; }

        [XmlIgnore]
        public double MinVoltage => VoltageRange.Min;

        [XmlIgnore]
        public double MaxVoltage => VoltageRange.Max;

        [XmlIgnore]
        public OnlineTestThresholdStatus Status
        {
            get => _status;
            private set
            {
                if (_status == value)
                {
                    return;
                }
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// How long the voltage has been (or was) in the stage.
        /// </summary>
        [XmlIgnore]
        public TimeSpan Time => _started == null ? TimeSpan.Zero : (_ended ?? DateTime.Now) - _started.Value;

        /// <summary>
        /// Takes a new reading of the test; true when the stage begins with it.
        /// </summary>
        public bool Update(double voltage, double q02)
        {
            var began = false;
            if (VoltageRange.IsIn(voltage))
            {
                if (Status == OnlineTestThresholdStatus.Waiting)
                {
                    _started = DateTime.Now;
                    Status = OnlineTestThresholdStatus.InProgress;
                    began = true;
                }
                if (q02 > Value && _ended == null)
                {
                    Status = OnlineTestThresholdStatus.Error;
                }
            }
            else if (_started != null && _ended == null)
            {
                _ended = DateTime.Now;
                if (Status == OnlineTestThresholdStatus.InProgress)
                {
                    Status = OnlineTestThresholdStatus.Ok;
                }
            }
            return began;
        }

        public void Reset()
        {
            _started = null;
            _ended = null;
            Status = OnlineTestThresholdStatus.Waiting;
            OnPropertyChanged(nameof(Time));
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(Time));
        }

        /// <summary>
        /// Stages in the order of their voltage, then of their state.
        /// </summary>
        public int CompareTo(OnlineTestThreshold other)
        {
            var byVoltage = VoltageRange.Min.CompareTo(other.VoltageRange.Min);
            return byVoltage != 0 ? byVoltage : State.CompareTo(other.State);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
