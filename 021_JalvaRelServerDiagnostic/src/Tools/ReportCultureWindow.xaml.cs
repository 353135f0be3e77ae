/*
 * Dialog for picking one report culture from ReportCultureCollection.Items; the done button or a
 * double-click confirms, while Cancel or Escape aborts with DialogResult false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Логика взаимодействия для ReportCultureWindow.xaml
    /// </summary>
    public partial class ReportCultureWindow : Window
    {
        public ReportCultureWindow()
        {
            InitializeComponent();
            cultureList.ItemsSource = ReportCultureCollection.Items;
        }

        private void b_done_Click(object sender, RoutedEventArgs e)
        {
            Done();
        }

        private void b_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        }

        private void cultureList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Done();
        }

        public CultureInfo SelectedCulture
        {
            get;
            private set;
        }

        /// <summary>
        /// Confirms only when the selected item is a CultureInfo. With nothing selected,
        /// SelectedCulture becomes null and the window stays open; setting DialogResult closes a
        /// window opened with ShowDialog.
        /// </summary>
        public void Done()
        {
            SelectedCulture = cultureList.SelectedItem as CultureInfo;
            if (SelectedCulture != null)
            {
                DialogResult = true;
            }
        }
    }
}
