using System.Windows;
using System.Windows.Media;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Shows what the application tells about itself, with its logo if one is given.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(ShortAppInfo info, ImageSource logo)
        {
            InitializeComponent();
            DataContext = info;
            this.logo.Source = logo;
        }
    }
}
