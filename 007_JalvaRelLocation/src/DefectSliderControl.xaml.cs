/*
 * A WPF user control that holds a path of location tree items and a slider position, raising
 * change notifications so bindings can follow the position and its "L=" label. Setting MainPath
 * totals the items' Distance values into LogicalDistance. Setting CurrentPosition always notifies
 * for itself, and refreshes Text only when the rounded value changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Location
{
    public partial class DefectSliderControl : UserControl, INotifyPropertyChanged
    {
        #region Fields

        private LocationTreeItem[] _mainPath;
        private double _currentPosition;

        #endregion

        #region Constructor

        public DefectSliderControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        public LocationTreeItem[] MainPath
        {
            get => _mainPath;
            set
            {
                _mainPath = value;
                if (_mainPath != null && _mainPath.Length > 0)
                {
                    // For example, distances 10 and 25.5 give 35.5; a null or empty path leaves
                    // the previous LogicalDistance unchanged.
                    LogicalDistance = _mainPath.Sum(p => p.Distance);
                }
            }
        }

        public double LogicalDistance { get; set; }

        public double CurrentPosition
        {
            get => _currentPosition;
            set
            {
                _currentPosition = value;
                OnPropertyChanged(nameof(CurrentPosition));
                var newText = $"L={Math.Round(_currentPosition)}";
                // This skips a redundant Text notification: 12.2 then 11.8 both round to 12, so
                // only CurrentPosition notifies.
                if (Text == newText)
                    return;
                Text = newText;
                OnPropertyChanged(nameof(Text));
            }
        }

        public string Text { get; set; }

        public double ActualDistance { get; set; }

        public Point Start { get; set; }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
