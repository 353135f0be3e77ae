/*
 * Holds one entry of the chart filter list: a display name, a numeric id, a main flag and a WPF
 * color. The color is also exposed as a brush and as an OxyPlot color. Only the checked state
 * raises change notifications, which is what the test window listens for.
 */
using System.ComponentModel;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class FilterItem : INotifyPropertyChanged
    {
        private System.Windows.Media.Color _color;
        private int _id;

        /// <summary>
        /// Entries start checked, so every filter is active until the user clears one.
        /// </summary>
        private bool _isChecked = true;
        private bool _isMain = true;

        public FilterItem(string name, bool isMain, int id, System.Windows.Media.Color c)
        {
            Name = name;
            _isMain = isMain;
            _id = id;
            _color = c;
        }

        public System.Windows.Media.Color Color
        {
            get => _color;
            set => _color = value;
        }

        public System.Windows.Media.Brush Fill
        {
            // A new brush is built on every read, so later changes to Color show up the next time
            // Fill is read.
            get { return new System.Windows.Media.SolidColorBrush(_color); }
        }

        public OxyPlot.OxyColor OxyColor
        {
            // Copies the WPF color's channels one by one, alpha included, so a color at alpha 50
            // stays at alpha 50 in the plot.
            get { return OxyPlot.OxyColor.FromArgb(_color.A, _color.R, _color.G, _color.B); }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public string Name { get; set; }

        public int Id
        {
            get => _id;
            set => _id = value;
        }

        public bool IsMain
        {
            get => _isMain;
            set => _isMain = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
