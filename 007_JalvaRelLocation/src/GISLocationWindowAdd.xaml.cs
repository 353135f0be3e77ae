using System;
using System.Windows;

namespace JalvaRel.Location
{
    /// <summary>
    /// Edits a route node's <see cref="ElementAddSettings"/>; OK closes with DialogResult true. A
    /// read-only dialog only shows the settings; the start and end of a route (isTerminal) cannot be
    /// removed or start a branch.
    /// </summary>
    public partial class GISLocationWindowAdd : Window
    {
        public GISLocationWindowAdd(ElementAddSettings settings, bool isReadOnly, bool isTerminal)
        {
            InitializeComponent();
            DataContext = settings;
            jointBox.ItemsSource = Enum.GetValues(typeof(LocationTreeItemJointType));
            removeBox.IsEnabled = exitBox.IsEnabled = !isTerminal && !isReadOnly;
            distanceBox.IsReadOnly = isReadOnly;
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
