using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// One value of an online test (Key: OnlineTestParameter or another number): its latest Value, its trend (time to
    /// value), the peak (with IsPeakHold the highest value since ResetPeakHold), its State (0 norm, 1 warning, 2 alarm)
    /// and how it is shown.
    /// </summary>
    public class OnlineTestValue : INotifyPropertyChanged
    {
        private double _value;
        private double _peak;
        private int _state;

        public OnlineTestValue()
        {
        }

        public OnlineTestValue(int key)
        {
            Key = key;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int Key { get; set; }

        public string Title { get; set; }

        public string Units { get; set; }

        public string StringFormat { get; set; } = "{0}";

        public double Min { get; set; }

        public double Max { get; set; }

        public bool HasTrend { get; set; }

        public bool UseGauge { get; set; }

        public string PeakText { get; set; }

        public bool DisplayValuePeak { get; set; }

        public bool IsPeakHold { get; set; }

        public double OptimalRangeStartValue { get; set; }

        public double OptimalRangeEndValue { get; set; }

        public ConcurrentDictionary<DateTime, double> Trend { get; } = new ConcurrentDictionary<DateTime, double>();

        public double Value
        {
            get => _value;
            private set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public double Peak
        {
            get => _peak;
            private set
            {
                _peak = value;
                OnPropertyChanged(nameof(Peak));
            }
        }

        public int State
        {
            get => _state;
            set
            {
                if (_state == value)
                {
                    return;
                }
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        /// <summary>
        /// The values a VLF test shows as trends: the charge, the PDI and the test voltage.
        /// </summary>
        public static IEnumerable<OnlineTestValue> AvailableVLF()
        {
            yield return new OnlineTestValue((int)OnlineTestParameter.Q02);
            yield return new OnlineTestValue((int)OnlineTestParameter.Pdi);
            yield return new OnlineTestValue((int)OnlineTestParameter.Voltage);
        }

        public void Reset()
        {
            Trend.Clear();
            Value = 0;
            Peak = 0;
            State = 0;
        }

        internal void Append(double value, DateTime time)
        {
            Trend[time] = value;
            Value = value;
            Peak = IsPeakHold ? Math.Max(Peak, value) : value;
        }

        /// <summary>
        /// The peak anew from the trend points since from (the latest value when there are none).
        /// </summary>
        internal void ResetPeak(DateTime from)
        {
            var peak = double.NaN;
            foreach (var point in Trend)
            {
                if (point.Key >= from && !(point.Value <= peak))
                {
                    peak = point.Value;
                }
            }
            Peak = double.IsNaN(peak) ? Value : peak;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
