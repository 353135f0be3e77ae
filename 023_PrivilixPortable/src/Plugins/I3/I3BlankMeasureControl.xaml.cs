/*
 * User control exposing ten bindable values in two parallel sets (E, N, C, U and H, each with
 * suffix 1 and 2). Each setter stores its value and raises PropertyChanged, so XAML bindings
 * refresh. Two further properties show or hide the named elements g1 and g2 directly, with no
 * notification.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Privilix.Portable.Plugins.I3
{
    /// <summary>
    /// Interaction logic for I3BlankMeasureControl.xaml
    /// </summary>
    public partial class I3BlankMeasureControl : UserControl, INotifyPropertyChanged
    {
        public I3BlankMeasureControl()
        {
            InitializeComponent();
        }
        private double _E1;
        public double E1
        {
            get { return _E1; }
            set
            {
                // The event fires on every assignment, even when the value is unchanged; the same
                // holds for all the setters here.
                _E1 = value;
                OnPropertyChanged("E1");
            }
        }
        private double _E2;
        public double E2
        {
            get { return _E2; }
            set
            {
                _E2 = value;
                OnPropertyChanged("E2");
            }
        }
        private int _N1;
        public int N1
        {
            get { return _N1; }
            set
            {
                _N1 = value;
                OnPropertyChanged("N1");
            }
        }
        private int _N2;
        public int N2
        {
            get { return _N2; }
            set
            {
                _N2 = value;
                OnPropertyChanged("N2");
            }
        }

        private int _C1;
        public int C1
        {
            get { return _C1; }
            set
            {
                _C1 = value;
                OnPropertyChanged("C1");
            }
        }
        private int _C2;
        public int C2
        {
            get { return _C2; }
            set
            {
                _C2 = value;
                OnPropertyChanged("C2");
            }
        }

        private string _U1;
        public string U1
        {
            get { return _U1; }
            set
            {
                _U1 = value;
                OnPropertyChanged("U1");
            }
        }
        private string _U2;
        public string U2
        {
            get { return _U2; }
            set
            {
                _U2 =value;
                OnPropertyChanged("U2");
            }
        }

        private string _H1;
        public string H1
        {
            get { return _H1; }
            set
            {
                _H1=value;
                OnPropertyChanged("H1");
            }
        }

        private string _H2;
        public string H2
        {
            get { return _H2; }
            set
            {
                _H2 = value;
                OnPropertyChanged("H2");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name, which must match the property name exactly
        /// or bindings to it will not update. With no subscribers the null check makes this a
        /// no-op, and only the field store takes effect.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reads and writes g1.Visibility directly without raising PropertyChanged, so bindings to
        /// N1Visible do not see changes. It works only after InitializeComponent has created g1.
        /// </summary>
        public Visibility  N1Visible
        {
            get { return g1.Visibility; }
             set { g1.Visibility = value; }
        }

        /// <summary>
        /// Same pattern as N1Visible, forwarding to g2.
        /// </summary>
        public Visibility N2Visible
        {
            get { return g2.Visibility; }
            set { g2.Visibility = value; }
        }
    }
}
