using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalvaRel.Data
{
    /// <summary>
    /// One recorded curve of a fault-recorder group: its (time s, value) points, unit (UnitKey, Units), phase
    /// (0..2) and limits (Min, Max; 0 for none); relay curves (IsRelay) have ids from 100. A phase voltage
    /// (GotToConvert) can be shown as the line voltage instead (ConvertionMode 0).
    /// </summary>
    public abstract class AbstractValueList : INotifyPropertyChanged
    {
        private bool _isChecked;

        public int Id { get; set; }

        public List<Tuple<double, double>> Children { get; } = new List<Tuple<double, double>>();

        public int UnitKey { get; set; }

        public string Units { get; set; }

        public int Phase { get; set; }

        public bool IsRelay { get; set; }

        public bool GotToConvert { get; set; }

        public int ConvertionMode { get; set; }

        public double Min { get; set; }

        public double Max { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
