using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalvaRel.CommonObjects;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Picks one signal from the object tree of the data source: objects, their devices and the
    /// devices' signals, as far as the user's role permits them. Branches load when expanded.
    /// OK with a signal selected closes with true and SelectedSignal set.
    /// </summary>
    public partial class ObjectWindow : Window
    {
        public ObjectWindow()
        {
            InitializeComponent();
            AddItems(tree.Items, LocalRoleManager.Current.FilterObjects(DataSourceAdapter.Current.GetRootObjects()));
        }

        public Signal SelectedSignal { get; private set; }

        private static void AddItems(ItemCollection items, IEnumerable<object> children)
        {
            foreach (var child in children)
            {
                var item = new TreeViewItem { Header = child.ToString(), Tag = child };
                // A placeholder makes the branch expandable until its children are loaded.
                if (!(child is Signal))
                    item.Items.Add(null);
                items.Add(item);
            }
        }

        private void tree_Expanded(object sender, RoutedEventArgs e)
        {
            var item = (TreeViewItem)e.OriginalSource;
            if (item.Items.Count != 1 || item.Items[0] != null)
                return;
            item.Items.Clear();
            if (item.Tag is GeoObject geo)
                AddItems(item.Items, LocalRoleManager.Current.FilterObjects(geo.Children).Cast<object>()
                    .Concat(LocalRoleManager.Current.FilterDevices(geo.Devices)));
            else if (item.Tag is Device device)
                AddItems(item.Items, device.GetSignals());
        }

        private void tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if ((tree.SelectedItem as TreeViewItem)?.Tag is Signal)
                ok_Click(sender, e);
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedSignal = (tree.SelectedItem as TreeViewItem)?.Tag as Signal;
            if (SelectedSignal != null)
                DialogResult = true;
        }
    }
}
