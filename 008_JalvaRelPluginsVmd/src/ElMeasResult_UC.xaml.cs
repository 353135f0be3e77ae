/*
 * Presents a measurement by keeping the Meas part of a ComplexHeader's header as Context and its
 * Results as Result. Both are taken in the constructor, after the unit labels are set and before
 * the markup loads. Later assignments to either property raise PropertyChanged.
 */
using JalvaRel.Data.VMD10;
using System.ComponentModel;
using System.Windows.Controls;

using lng=JalvaRel.Plugins.Vmd.Properties.Resources;

namespace JalvaRel.Plugins.Vmd
{
    public partial class ElMeasResult_UC : UserControl, INotifyPropertyChanged
    {
        private object _context;
        private object _result;

        public ElMeasResult_UC(ComplexHeader header)
        {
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
        /// <summary>
        /// The null check skips raising the event when no handler is subscribed.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
