/*
 * Holds four DateTime values. Each setter stores its value and then raises PropertyChanged with
 * the property's name, so bindings update. Nothing here keeps the selected pair inside
 * MinTime..MaxTime or keeps a minimum below its maximum. Setting a value equal to the current one
 * still raises the event.
 */
using System;
using System.ComponentModel;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// The time span of a frequency analysis and the part of it selected for the view.
    /// </summary>
    public class FreqAnalysisParams : INotifyPropertyChanged
    {
        private DateTime _minTime;
        private DateTime _maxTime;
        private DateTime _minTimeSelected;
        private DateTime _maxTimeSelected;

        public DateTime MinTime
        {
            get { return _minTime; }
            set { _minTime = value; OnPropertyChanged(nameof(MinTime)); }
        }

        public DateTime MaxTime
        {
            get { return _maxTime; }
            set { _maxTime = value; OnPropertyChanged(nameof(MaxTime)); }
        }

        public DateTime MinTimeSelected
        {
            get { return _minTimeSelected; }
            set { _minTimeSelected = value; OnPropertyChanged(nameof(MinTimeSelected)); }
        }

        public DateTime MaxTimeSelected
        {
            get { return _maxTimeSelected; }
            set { _maxTimeSelected = value; OnPropertyChanged(nameof(MaxTimeSelected)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised after the field is stored, so a handler that reads the property sees the new
        /// value; with no subscribers the call does nothing.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
