using System.Windows.Controls;

namespace JalvaRel.Circuit.Join
{
    /// <summary>
    /// Логика взаимодействия для GIS.xaml
    /// </summary>
    public partial class GISControl : ContentControl
    {
        /// <summary>
        /// Builds the visual declared in the XAML.
        /// </summary>
        public GISControl()
        {
            InitializeComponent();
        }
    }
}
