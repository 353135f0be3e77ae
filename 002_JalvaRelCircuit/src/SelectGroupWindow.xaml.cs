/*
 * Modal dialog that lists the given groups in a combo box and hands the chosen one back through
 * SelectedGroup.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// Логика взаимодействия для SelectGroupWindow.xaml
    /// </summary>
    public partial class SelectGroupWindow : Window
    {
        public SelectGroupWindow(IEnumerable<ItemGroup> groups)
        {
            InitializeComponent();
            groupCombo.ItemsSource = groups;
        }
        public ItemGroup SelectedGroup { get; set; }

        /// <summary>
        /// OK does nothing until a group is chosen; setting DialogResult to true closes a window
        /// shown with ShowDialog.
        /// </summary>
        private void ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedGroup = groupCombo.SelectedItem as ItemGroup;
            if (SelectedGroup != null)
                DialogResult = true;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Escape cancels just like the Cancel button.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                DialogResult = false;
        }
    }
}
