/*
 * Code-behind for the initial-parameters user control, which exposes one bindable IsReadOnly flag
 * that starts true. Setting it notifies bindings under the property's own name, so the editable
 * fields can be locked or unlocked.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalvaRel.Devices.TDMM3V2
{
    /// <summary>
    /// Логика взаимодействия для InitialParameters.xaml
    /// </summary>
    public partial class InitialParameters : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {

        bool _isReadOnly = true;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the IsReadOnly setter raises
        /// "IsReadOnly" without passing a literal.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public InitialParameters()
        {
            InitializeComponent();
        }


    }
}
