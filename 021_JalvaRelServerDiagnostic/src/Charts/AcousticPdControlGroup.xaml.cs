/*
 * Hosts the tabs for one acoustic device: a grid of per-channel charts, a PRPD view converted from
 * the acoustic data, an HF PRPD view when the device carries electric PD data, and a location view
 * for four or more channels with location info. Each new ItemsSource aborts work for the old
 * device, starts a new session and updates the tabs in place. The acoustic PRPD is converted on a
 * background task and posted back through the dispatcher, and the HF view is filled by a
 * Background-priority dispatcher call; both check that their device or session is still current
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for AcousticPdControlGroup.xaml
    /// </summary>
    public partial class AcousticPdControlGroup : UserControl, IDisposable
    {
        #region dependency properties
        /// <summary>
        /// Setting this property runs ItemsSourceChanged with the previous device, which drives all
        /// tab updates; null tears everything down.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(JalvaRel.Data.AcousticDevice), typeof(AcousticPdControlGroup), 
            new FrameworkPropertyMetadata(null, ItemsSourceChanged));
        #endregion
        #region input
        public JalvaRel.Data.AcousticDevice ItemsSource
        {
            get { return (JalvaRel.Data.AcousticDevice)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        public Dictionary<int, string> ChannelNames { get; set; } = new Dictionary<int, string>();
        #endregion

        #region fields
        JalvaRel.Server.Diagnostic.Tools.PdWrapper _pdWrapper = null;
        ACLocationControl _location = null;
        AcousticPdControlGrid _acousticGrid = null;
        /// <summary>
        /// Tag that marks the acoustic PRPD tab, so it is found by tag rather than by position
        /// after sorting.
        /// </summary>
        public const string PRPDTABTAG = "PRPD_TAB";
        JalvaRel.Server.Diagnostic.Tools.PdWrapper _acPrpdWrapper = null; 
        /// <summary>
        /// Names the single HF channel, 0, for the HF PRPD view; filled in the constructor.
        /// </summary>
        readonly Dictionary<int, string> _hfChannelName = new Dictionary<int, string>();
        /// <summary>
        /// Session stamp in ticks, renewed on every device change and passed to queued ShowPd calls
        /// so that calls from an earlier device can be recognised.
        /// </summary>
        long _session = DateTime.Now.Ticks;
        #endregion

        #region ctor
        public AcousticPdControlGroup()
        {
            InitializeComponent();
            _hfChannelName.Add(0, Tools.Properties.Resources.HFChannel);
        }
        #endregion

        #region private methods
        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var acdevice = d as AcousticPdControlGroup;
            if (acdevice != null)
                acdevice.ItemsSourceChanged(e.OldValue as JalvaRel.Data.AcousticDevice);
        }
        internal void ItemsSourceChanged(JalvaRel.Data.AcousticDevice oldDevice)
        {
            try
            {
                // The old device is flagged and all factory work aborted before the new device is
                // handled; results that still arrive are dropped by the current-device and session
                // checks.
                if (oldDevice != null)
                    oldDevice.ConvertionAborted = true;
                AcousticPdControl.Factory.AbortAll();
                _session = DateTime.Now.Ticks;
                // A null device disposes all views and removes every tab; the next non-null device
                // rebuilds them from scratch.
                if (ItemsSource == null)
                {
                    Dispose();
                    root.Items.Clear();
                    _location = null;
                }
                else
                {
                    bool tabChanged = false;
                    if (_acousticGrid == null)
                    {
                        TabItem tab = new TabItem() { Header = Tools.Properties.Resources.AcousticSource };
                        // The grid gets the same dictionary instance, not a copy, so later edits
                        // to that dictionary reach it.
                        _acousticGrid = new AcousticPdControlGrid() { ChannelNames = this.ChannelNames };
                        tab.Content = _acousticGrid;
                        root.Items.Add(tab);
                    }
                    _acousticGrid.AppendData(ItemsSource);
                    // The acoustic PRPD tab is added empty here; AddPRPDACControl fills it once
                    // the background conversion finishes.
                    if (!root.Items.OfType<TabItem>().Any(i => i.Tag as string == PRPDTABTAG))
                    {
                        TabItem tab = new TabItem() { Tag = PRPDTABTAG, Header = Tools.Properties.Resources.PRPD_AC };
                        root.Items.Add(tab);
                    }
                    if (ItemsSource.ElecticPD == null && _pdWrapper != null)
                    {
                        var item = root.Items.OfType<TabItem>().FirstOrDefault(i => i.Content == _pdWrapper);
                        if (item != null)
                            root.Items.Remove(item);
                        DisposePD();
                    }
                    else if (ItemsSource.ElecticPD != null)
                    {
                        // A new HF tab is added empty and filled by ShowPd later; only this case
                        // sets tabChanged and triggers sorting.
                        if (_pdWrapper == null)
                        {
                            TabItem tab = new TabItem() { Header = Tools.Properties.Resources.PRPD_HF };
                            root.Items.Add(tab);
                            // ShowPd runs at Background priority with the current session, so a
                            // device change before it runs makes it remove the tab instead.
                            this.Dispatcher.BeginInvoke(new Action<TabItem, JalvaRel.Server.Diagnostic.Tools.PdWrapper, long>(ShowPd), System.Windows.Threading.DispatcherPriority.Background,
                                tab, null, _session);
                            tabChanged = true;
                        }
                        else
                        {
                            this.Dispatcher.BeginInvoke(new Action<TabItem, JalvaRel.Server.Diagnostic.Tools.PdWrapper, long>(ShowPd), System.Windows.Threading.DispatcherPriority.Background,
                                null, _pdWrapper, _session);
                        }
                    }
                    // Location needs at least four channels plus location info; it is created
                    // once, follows ItemsSource through a binding, and is dropped only when the
                    // count falls below four.
                    if (ItemsSource.Count >= 4 && ItemsSource.HasLocationInfo && _location == null)
                    {
                        TabItem tab = new TabItem() { Header = Tools.Properties.Resources.PdLocation };
                        this._location = new ACLocationControl();
                        this._location.SetBinding(ACLocationControl.ItemsSourceProperty, new Binding("ItemsSource") { Source = this });
                        tab.Content = this._location;
                        root.Items.Add(tab);
                    }
                    else if (ItemsSource.Count < 4 && _location != null)
                    {
                        var item = root.Items.OfType<TabItem>().FirstOrDefault(i => i.Content == _location);
                        if (item != null)
                            root.Items.Remove(item);
                        _location = null;
                    }
                    if (tabChanged)
                    {
                        Sort(root.Items);
                        this.root.SelectedIndex = 0;
                    }
                    // Marks the acoustic PRPD view busy until ResetACPrpd clears it for this
                    // device.
                    if (_acPrpdWrapper != null)
                        _acPrpdWrapper.IsBusy = true;
                    AcousticPdControl.Factory.StartNew(ResetACPrpd, ItemsSource);
                }
            }
            catch { }
        }
        /// <summary>
        /// Runs as factory work: converts the acoustic device to PD pulses and posts them to the UI
        /// thread, where they are used only if that device is still ItemsSource.
        /// </summary>
        void ResetACPrpd(object state)
        {
            bool flag = false;
            try
            {
                var acDevice = state as JalvaRel.Data.AcousticDevice;
                if (acDevice != null)
                {
                    JalvaRel.Data.IPdDevice<JalvaRel.Data.IComplexPulse> pdDevice = acDevice.ToPdDevice();
                    this.Dispatcher.BeginInvoke(new Action<JalvaRel.Data.IPdDevice<JalvaRel.Data.IComplexPulse>, JalvaRel.Data.AcousticDevice>((pddevice, acddevce) => {
                        if (acddevce == ItemsSource)
                            AddPRPDACControl(pddevice, acddevce);
                    }), System.Windows.Threading.DispatcherPriority.Background, pdDevice, acDevice);
                }
            }
            catch(System.Threading.ThreadAbortException)
            {
                // On a thread abort the busy flag is left set, for the run of the newer device to
                // clear.
                flag = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Any other outcome, failure included, clears busy, but only while the converted
                // device is still current.
                if (!flag)
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_acPrpdWrapper != null && state == ItemsSource)
                            _acPrpdWrapper.IsBusy = false;
                    }));
            }
        }
        private void AddPRPDACControl(JalvaRel.Data.IPdDevice<JalvaRel.Data.IComplexPulse> pddevice, JalvaRel.Data.AcousticDevice acDevice)
        {
            try
            {
                // The PRPD wrapper is created on the first results and placed in the tagged tab;
                // if that tab is gone, as after a null device cleared all tabs, the results are
                // dropped.
                if (_acPrpdWrapper == null)
                {
                    TabItem tab = root.Items.OfType<TabItem>().FirstOrDefault(i => i.Tag as string == PRPDTABTAG);
                    if (tab == null)
                        return;
                    _acPrpdWrapper = new JalvaRel.Server.Diagnostic.Tools.PdWrapper();
                    tab.Content = _acPrpdWrapper;
                }
                _acPrpdWrapper.IsBusy = false;
                _acPrpdWrapper.AppendPulses(pddevice, DateTime.Now, acDevice.DeviceType, null, ChannelNames, false, false, null, false);
            }
            catch { }

        }
        /// <summary>
        /// Bubble sort in place over tab items by Content; a pair is swapped only when the left
        /// content is IComparable and compares greater, so tabs with null or non-comparable content
        /// stay ahead of their right neighbour. Every item must be a TabItem.
        /// </summary>
        public static void Sort(IList o)
        {
            for (int i = o.Count - 1; i >= 0; i--)
            {
                for (int j = 1; j <= i; j++)
                {
                    TabItem o1 = o[j - 1] as TabItem;
                    TabItem o2 = o[j] as TabItem;
                    IComparable c = o1.Content as IComparable;
                    if (c != null && c.CompareTo(o2.Content) > 0)
                    {
                        // Removing and reinserting at j moves the left item one place right,
                        // swapping the pair.
                        o.Remove(o1);
                        o.Insert(j, o1);
                    }
                }
            }
        }
        void ShowPd(TabItem tab, JalvaRel.Server.Diagnostic.Tools.PdWrapper wrapper, long session)
        {
            try
            {
                // Calls queued before the device changed belong to an old session and are ignored;
                // a new tab they would have filled is removed.
                if (session != _session)
                {
                    if (tab != null)
                        root.Items.Remove(tab);
                    return;
                }
                if (ItemsSource == null || ItemsSource.ElecticPD == null) return;
                // A null wrapper means the HF tab is new: a wrapper is created with a copy of
                // ChannelNames, skipping keys it already holds, and kept in _pdWrapper for later
                // calls.
                if (wrapper == null)
                {
                    wrapper = new JalvaRel.Server.Diagnostic.Tools.PdWrapper();
                    if (ChannelNames != null)
                        foreach (var kvp in ChannelNames)
                        {
                            if (!wrapper.ChannelNames.ContainsKey(kvp.Key))
                                wrapper.ChannelNames.Add(kvp.Key, kvp.Value);
                        }
                    _pdWrapper = wrapper;
                }
                if (tab != null)
                    tab.Content = _pdWrapper;
                // HF pulses are passed _hfChannelName rather than ChannelNames, so they appear
                // under the single HF channel name.
                _pdWrapper.AppendPulses(ItemsSource.ElecticPD, ItemsSource.Time, ItemsSource.DeviceType, null, _hfChannelName, false, true, null, false);
            }
            catch { }
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// DispoceAc disposes the acoustic grid and PRPD views; DisposePD then removes the HF tab
        /// and clears its field.
        /// </summary>
        public void Dispose()
        {
            DispoceAc();
            DisposePD();
        }
        private void DisposePD()
        {
            if (_pdWrapper != null)
            {
                _pdWrapper.Dispose();
                var item = root.Items.OfType<TabItem>().FirstOrDefault(i => i.Content == _pdWrapper);
                if (item != null)
                    root.Items.Remove(item);
                _pdWrapper = null;
            }
        }
        private void DispoceAc()
        {
            if (_acousticGrid != null)
                _acousticGrid.Dispose();
            _acousticGrid = null;
            if (_pdWrapper != null)
                _pdWrapper.Dispose();
            if (_acPrpdWrapper != null)
                _acPrpdWrapper.Dispose();
            _acPrpdWrapper = null;
        }
        #endregion
    }
}
