/*
 * Shows one tab per enabled channel of the bound device, each hosting a TFComplex view. Setting
 * ItemsSource or calling Reset rebuilds the tabs: tabs for channels no longer enabled are removed,
 * existing tabs are reused by channel key, and new tabs are created for the rest. Each TFComplex
 * gets its channel through an EnabledChannel and binds ChannelNames, IsAmpInNc and IsFiltered back
 * to this control. The last selected channel key is kept in a static field shared by all
 * instances, so with IntermeasureSelection set, a rebuild can return to that channel's tab.
 */
using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// Pairs a channel number (Key) with its display label (Value) and the channel object (Source);
    /// the tab header binds to Value and the TFComplex ItemsSource binds to Source.
    /// </summary>
    public class EnabledChannel
    {
        public EnabledChannel(int key, string value)
        {
            Key = key;
            Value = value;
        }

        public int Key { get; set; }

        public string Value { get; set; }

        public object Source { get; set; }
    }

    /// <summary>
    /// Логика взаимодействия для TFComplexGroup.xaml
    /// </summary>
    public partial class TFComplexGroup : UserControl
    {
        public static readonly DependencyProperty ChannelNamesProperty;
        public static readonly DependencyProperty IsAmpInNcProperty;
        public static readonly DependencyProperty IsFilteredProperty;
        public static readonly DependencyProperty ItemsSourceProperty;

        /// <summary>
        /// Static, so every TFComplexGroup reads and writes the same key; it holds -1 until
        /// MainTab_SelectionChanged records a selection.
        /// </summary>
        private static int lastSelectedChannel = -1;

        static TFComplexGroup()
        {
            ChannelNamesProperty = DependencyProperty.Register("ChannelNames", typeof(Dictionary<int, string>), typeof(TFComplexGroup), new FrameworkPropertyMetadata(null));
            IsAmpInNcProperty = DependencyProperty.Register("IsAmpInNc", typeof(bool), typeof(TFComplexGroup), new FrameworkPropertyMetadata(false));
            IsFilteredProperty = DependencyProperty.Register("IsFiltered", typeof(bool), typeof(TFComplexGroup), new FrameworkPropertyMetadata(true));
            // Only ItemsSource has a change callback, so changing ChannelNames alone does not
            // relabel the tab headers until Reset runs.
            ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IPdDevice<IComplexPulse>), typeof(TFComplexGroup), new FrameworkPropertyMetadata(null, ItemsSourceChanged));
        }

        public TFComplexGroup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passed only to TFComplex tabs created during a rebuild; tabs that already exist keep the
        /// provider they were given.
        /// </summary>
        public IPdExpertResultProvider PdExpertResultProvider { get; set; }

        public Dictionary<int, string> ChannelNames
        {
            get { return (Dictionary<int, string>)GetValue(ChannelNamesProperty); }
            set { SetValue(ChannelNamesProperty, value); }
        }

        public bool IsAmpInNc
        {
            get { return (bool)GetValue(IsAmpInNcProperty); }
            set { SetValue(IsAmpInNcProperty, value); }
        }

        public bool IsFiltered
        {
            get { return (bool)GetValue(IsFilteredProperty); }
            set { SetValue(IsFilteredProperty, value); }
        }

        public IPdDevice<IComplexPulse> ItemsSource
        {
            get { return (IPdDevice<IComplexPulse>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TFComplexGroup v = d as TFComplexGroup;
            if (v != null)
                v.ItemsSourceChanged();
        }

        public bool IntermeasureSelection { get; set; }

        /// <summary>
        /// Reruns the rebuild against the current ItemsSource, for example to pick up new
        /// ChannelNames labels.
        /// </summary>
        public void Reset()
        {
            ItemsSourceChanged();
        }

        public void ItemsSourceChanged()
        {
            // Any exception during the rebuild is swallowed by the empty catch, leaving the tabs
            // in whatever state they had reached.
            try
            {
                var ds = ItemsSource;
                if (ds != null)
                {
                    string name = null;
                    var enabledChannels = new List<EnabledChannel>();
                    foreach (var channel in ds.Where((d) => d.IsEnabled))
                    {
                        // A name from ChannelNames wins; otherwise the label is the Channel
                        // resource string followed by Number + 1, so channel number 0 is shown as
                        // 1.
                        if (ChannelNames != null && ChannelNames.TryGetValue(channel.Number, out name))
                            enabledChannels.Add(new EnabledChannel(channel.Number, name) { Source = channel });
                        else
                            enabledChannels.Add(new EnabledChannel(channel.Number, string.Format("{0} {1}", Properties.Resources.Channel, channel.Number + 1)) { Source = channel });
                    }

                    // ToArray takes a snapshot so tabs can be removed while looping; tabs whose
                    // content is not a TFComplex are left in place.
                    foreach (var item in mainTab.Items.OfType<TabItem>().ToArray())
                    {
                        var header = item.Content;
                        var tf = header as TFComplex;
                        if (tf != null && !enabledChannels.Any((i) => i.Key == tf.SelectedChannel.Key))
                            mainTab.Items.Remove(item);
                    }

                    foreach (var channel in enabledChannels)
                    {
                        // Matching is by channel key, so a channel that stays enabled keeps its
                        // existing tab and view.
                        TabItem tab = mainTab.Items.OfType<TabItem>().FirstOrDefault((i) => { var tf = i.Content as TFComplex; return tf != null && tf.SelectedChannel.Key == channel.Key; });
                        if (tab == null)
                        {
                            tab = new TabItem() { Content = new TFComplex() { PdExpertResultProvider = this.PdExpertResultProvider } };
                            mainTab.Items.Add(tab);
                        }

                        var tf2 = tab.Content as TFComplex;
                        if (tf2 != null)
                        {
                            // Clearing first means the binding set below always changes
                            // ItemsSource from null to the channel, even when the channel object
                            // is the same as before.
                            tf2.ItemsSource = null;
                            tf2.SelectedChannel = channel;
                            tab.SetBinding(TabItem.HeaderProperty, new Binding("Value") { Source = tf2.SelectedChannel });
                            // These bindings forward this control's properties, so later changes
                            // to them reach every tab without a rebuild.
                            tf2.SetBinding(TFComplex.ChannelNamesProperty, new Binding("ChannelNames") { Source = this });
                            tf2.SetBinding(TFComplex.IsAmpInNcProperty, new Binding("IsAmpInNc") { Source = this });
                            tf2.SetBinding(TFComplex.IsFilteredProperty, new Binding("IsFiltered") { Source = this });
                            tf2.SetBinding(TFComplex.ItemsSourceProperty, new Binding("Source") { Source = tf2.SelectedChannel });
                        }
                    }

                    if (IntermeasureSelection)
                    {
                        // Returns to the tab of the last selected channel; the early return stops
                        // the fallback to the first tab below.
                        TabItem tab = mainTab.Items.OfType<TabItem>().FirstOrDefault((t) => { var tf = t.Content as TFComplex; return tf != null && tf.SelectedChannel.Key == lastSelectedChannel; });
                        if (tab != null)
                        {
                            mainTab.SelectedItem = tab;
                            return;
                        }
                    }

                    mainTab.SelectedIndex = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores the key of the newly selected tab, which the next rebuild uses when
        /// IntermeasureSelection is set.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabItem tab = mainTab.SelectedItem as TabItem;
            if (tab != null)
            {
                var tf = tab.Content as TFComplex;
                if (tf != null)
                {
                    if (tf.SelectedChannel != null)
                        lastSelectedChannel = tf.SelectedChannel.Key;
                }
            }
        }
    }
}
