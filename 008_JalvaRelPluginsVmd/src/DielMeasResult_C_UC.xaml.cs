/*
 * Shows one measurement's settings and results. The constructor takes a ComplexHeader, keeps its
 * header's Meas part as Context and its Results as Result, and then loads the markup. Assigning
 * either property later raises PropertyChanged with that property's name.
 */
using JalvaRel.Data.VMD10;
using System.ComponentModel;
using System.Windows.Controls;

namespace JalvaRel.Plugins.Vmd
{
    public partial class DielMeasResult_C_UC : UserControl, INotifyPropertyChanged
    {
        private object _context;
        private object _result;

        public DielMeasResult_C_UC(ComplexHeader header)
        {
            // The static unit labels are set before InitializeComponent loads the markup.
            TextHelper.Init();
            _context = header.Header.Meas;
            _result = header.Results;
            InitializeComponent();
        }

        public object Context
        {
            get => _context;
            set { _context = value; OnPropertyChanged("Context"); }
        }

        public object Result
        {
            get => _result;
            set { _result = value; OnPropertyChanged("Result"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
