/*
 * Lets a user edit, per filter, which channel pairs are linked, and keeps those choices in the
 * application settings as one string. The constructor sorts the filters and hands channel names to
 * the converter. On load, the stored settings are applied to the filters, and the window repairs
 * relation tables that are too small and disables each channel's link to itself. OK writes the
 * filters back into the settings string. Cancel, or Escape, reloads that string into the same
 * filter objects, so edits made in place are undone. ChannelNameConverter turns channel numbers
 * into display labels.
 */
using JalvaRel.Data.PdFilter;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;//Binding

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Interaction logic for FilterWindow.xaml
    /// </summary>
    public partial class FilterWindow : Window
    {
        /// <summary>
        /// Sorted by Title, but the array holds the caller's own filter objects, so every edit in
        /// the window changes them directly.
        /// </summary>
        readonly IPDFilter[] _filters;
        readonly int _maxChannels;

        public FilterWindow(IPDFilter[] filters, int maxChannels, Dictionary<int, string> channelNames)
        {
            _maxChannels = maxChannels;
            _filters = filters.OrderBy(f => f.Title).ToArray();
            InitializeComponent();
            // Must run after InitializeComponent, which creates the XAML resources; the cast fails
            // if the resource key is missing or holds another type.
            ChannelNameConverter conv = (ChannelNameConverter)Resources["channelNameConverter"];
            conv.ChannelNames = channelNames;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Overwrites the filters' current state with the saved settings before anything is
                // shown.
                SaveFilterPackage.InitFilters(_filters, Server.Diagnostic.Tools.Properties.Settings.Default.FilterSettings, _maxChannels);

                // A filter with fewer relation rows than there are channels has its relations
                // replaced by a full default table of _maxChannels rows.
                foreach (IPDFilter f in _filters.Where(f => { return f.Relations.Items.Count < _maxChannels; }))
                {
                    f.Relations = FilterChannelRelationCollection.Default(_maxChannels);
                    foreach (FilterChannelRelation fcr in f.Relations.Items)
                    {
                        foreach (ChannelRelation cr in fcr.Relations)
                        {
                            // A channel's relation to itself is locked, so neither the user nor
                            // all_Checked can set it.
                            if (fcr.SourceChannel == cr.Channel)
                                cr.IsEnabled = false;
                        }
                    }
                }

                // Applies the same self-relation lock to every filter, including those whose
                // relations came from the saved settings.
                foreach (IPDFilter f in _filters)
                {
                    foreach (FilterChannelRelation fcr in f.Relations.Items)
                    {
                        foreach (ChannelRelation cr in fcr.Relations)
                        {
                            if (fcr.SourceChannel == cr.Channel)
                                cr.IsEnabled = false;
                        }
                    }
                }

                filterList.ItemsSource = _filters;

                // Opens on the first checked filter; with none checked, the first filter in title
                // order is selected.
                if (_filters.Any(f => { return f.IsChecked; }))
                    filterList.SelectedItem = _filters.FirstOrDefault(f => { return f.IsChecked; });
                else
                    filterList.SelectedIndex = 0;
            }
            catch { }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.FilterSettings = SaveFilterPackage.GetSaveString(_filters);
                DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, base.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Restores the saved state into the shared filter objects, because the edits were
                // made on them directly.
                SaveFilterPackage.InitFilters(_filters, Properties.Settings.Default.FilterSettings, _maxChannels);
                DialogResult = false;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, base.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                cancel_Click(null, null);
        }

        private void all_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                IPDFilter f= filterList.SelectedItem as IPDFilter;
                if (f == null)
                    return;

                // The state of the clicked check box is applied to all enabled relations of the
                // selected filter; a null IsChecked counts as false.
                bool isChecked = (sender as System.Windows.Controls.CheckBox).IsChecked.GetValueOrDefault();
                foreach (FilterChannelRelation fcr in f.Relations.Items)
                {
                    foreach (ChannelRelation cr in fcr.Relations.Where(r=>r.IsEnabled))
                    {
                        cr.IsChecked = isChecked;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, base.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }

    internal sealed class ChannelNameConverter : System.Windows.Data.IValueConverter
    {
        Dictionary<int, string> _channelNames = new Dictionary<int, string>();

        public Dictionary<int, string> ChannelNames
        {
            get { return _channelNames; }
            set { _channelNames = value; }
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                IConvertible iConvertibleValue = value as IConvertible;
                // A value that is not IConvertible is returned unchanged.
                if (iConvertibleValue == null) return value;

                // A value that cannot be turned into an int throws here, and the catch then
                // returns null.
                int orderNumber = System.Convert.ToInt32(iConvertibleValue);
                if (_channelNames != null && _channelNames.ContainsKey(orderNumber))
                    return _channelNames[orderNumber];

                // With no name for the number, it shows as one-based: channel number 0 becomes the
                // Channel resource text followed by " 1".
                return string.Format("{0} {1}", Properties.Resources.Channel, orderNumber + 1);
            }
            catch { return null; }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
