/*
 * Code-behind for the second settings user control, with the same single SerialEnabled flag: it
 * starts true and raises PropertyChanged by literal name on every set. XAML elements bound to it
 * follow the flag.
 */
using System.ComponentModel;

namespace JalvaRel.Devices.TDMM3V2
{
    /// <summary>
    /// Логика взаимодействия для CommonSettingsM.xaml
    /// </summary>
    public partial class CommonSettingsM : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        bool _serialEnabled = true;
        public bool SerialEnabled
        {
            get
            {
                return _serialEnabled;
            }

            set
            {
                _serialEnabled = value;
                OnPropertyChanged("SerialEnabled");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The property name is passed as a string literal, so renaming SerialEnabled also
            // requires changing the literal in its setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public CommonSettingsM()
        {
            InitializeComponent();
        }

    }
}
