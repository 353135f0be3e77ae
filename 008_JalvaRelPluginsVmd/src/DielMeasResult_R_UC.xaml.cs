/*
 * Holds the Meas part of a ComplexHeader's header as Context and its Results as Result. Both are
 * assigned in the constructor before InitializeComponent runs, so the properties already return
 * them while the markup loads. Each setter raises PropertyChanged with its own name.
 */
using JalvaRel.Data.VMD10;
using System.ComponentModel;
using System.Windows.Controls;

using lng=JalvaRel.Plugins.Vmd.Properties.Resources;

namespace JalvaRel.Plugins.Vmd
{
    public partial class DielMeasResult_R_UC : UserControl, INotifyPropertyChanged
    {
        private object _context;
        private object _result;

        public DielMeasResult_R_UC(ComplexHeader header)
        {
            // Init only reassigns the static unit labels, so repeating it for every instance gives
            // the same values.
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
