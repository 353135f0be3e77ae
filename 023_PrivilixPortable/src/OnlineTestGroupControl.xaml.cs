using System.Windows.Controls;

namespace Privilix.Portable
{
    /// <summary>
    /// The values of an online test (the Values of the window's view model), one tile each with its
    /// name, value, unit and state colour (OnlineTestValueControl).
    /// </summary>
    public partial class OnlineTestGroupControl : UserControl
    {
        public OnlineTestGroupControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-reads the values after new data (the tiles of values added or renamed meanwhile).
        /// </summary>
        public void Refresh()
        {
            items.Items.Refresh();
        }
    }
}
