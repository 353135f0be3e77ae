using System.Windows;

namespace JalvaRel.Devices.TDMM3V2
{
    /// <summary>
    /// Логика взаимодействия для Thresholds.xaml
    /// </summary>
    public partial class Thresholds : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// All content comes from the XAML loaded here.
        /// </summary>
        public Thresholds()
        {
            InitializeComponent();
        }
    }
}
