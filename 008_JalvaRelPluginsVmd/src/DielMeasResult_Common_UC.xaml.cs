/*
 * Exposes the Meas part of a ComplexHeader's header as Context and its Results as Result. Both are
 * stored in the constructor before the markup is loaded. Setting either property later stores the
 * new object and notifies PropertyChanged subscribers.
 */
using JalvaRel.Data.VMD10;
using System.ComponentModel;
using System.Windows.Controls;

using lng=JalvaRel.Plugins.Vmd.Properties.Resources;

namespace JalvaRel.Plugins.Vmd
{
    public partial class DielMeasResult_Common_UC : UserControl, INotifyPropertyChanged
    {
        private object _context;
        private object _result;

        /// <summary>
        /// A null header throws here, because header.Header.Meas is read without a check.
        /// </summary>
        public DielMeasResult_Common_UC(ComplexHeader header)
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
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
