/*
 * A WPF control that locates the source of pulses on a cable from the recorded data of one device
 * channel, and draws the result. Setting AllData while the control is visible runs
 * HandleDataChanged, which fills the channel list. Selecting a channel loads a location tree for
 * it, draws the tree in the designer and runs HandleChannelSelection, which splits the channel's
 * pulses into groups for polarBox. Selecting a group runs StartCalculation, whose worker-thread
 * CalculateAsync finds reflection delays, builds the plot and calls AutoAnalysis, which places the
 * located point in resultBox. Worker results return to the UI through Dispatcher.BeginInvoke, and
 * _canHandleDistanceChange keeps the designer's refresh event from running while the control edits
 * the tree itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalvaRel.CommonControlos;
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using PdDisplay = JalvaRel.Data.PdDisplay;
using CableTemperatureSettings = JalvaRel.Server.DB.CableTemperatureSettings;
using JalvaRel.Data.RFM;
using JalvaRel.Data.RFM.Models;
using JalvaRel.Location;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib.Wavelet.Utils;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.ComponentModel;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for CableControlRfmGroup.xaml
    /// </summary>
    public partial class CableControlRfmGroup : UserControl, ICableControl, IDisposable, INotifyPropertyChanged
    {
        #region Private Fields

        /// <summary>
        /// Set to true when HandleDataChanged gets past its guards and cleared again by the AllData
        /// setter, so CableControlRfm_IsVisibleChanged can run a redraw that was skipped while the
        /// control was hidden.
        /// </summary>
        private bool _isRedrawed;

        /// <summary>
        /// Location tree of the selected channel. It is loaded on channel selection, rescaled in
        /// CableParametersChanged, and read by SelectElements and when cable settings are saved.
        /// </summary>
        private LocationTree _tree;

        /// <summary>
        /// Cached schematic collection. _databasePath keeps the database root it was loaded from,
        /// so LoadLocationTree reloads it when that root changes.
        /// </summary>
        private LocationTreeWrappeerCollection _database;
        private string _databasePath;

        private Dictionary<int, string> _channelNames = new Dictionary<int, string>();

        /// <summary>
        /// Propagation factor used with _lineLenght for every time/distance conversion. It starts
        /// from settings and is overwritten from the database wrapper's VOP or the line segment's
        /// Vop when a channel is selected.
        /// </summary>
        private double _shortFactor = Settings.Default.CableFactor;
        private double _lineLenght = Settings.Default.CableLenght;

        /// <summary>
        /// When false, CalculateAsync throws away the pulses it found, so no delays, delay markers
        /// or location are produced.
        /// </summary>
        private bool _autoLocation = true;
        /// <summary>
        /// UI culture captured on the UI thread. GetSumPlotModel runs on a worker thread and copies
        /// it there, so axis titles and numbers are formatted like the rest of the UI.
        /// </summary>
        private readonly CultureInfo _culture;
        private bool _displayCTWaveform = Settings.Default.DisplayCTWaveform;

        private IPdDevice<IComplexPulse> _allData;
        private List<DistObject> _lineSettings;
        private double _sensorPosition;
        /// <summary>
        /// Number of the last chosen channel, or -1 before any choice. SaveDatabase does nothing
        /// while it is negative, and HandleDataChangedAsync uses it to reselect the same channel
        /// after new data arrives.
        /// </summary>
        private int _lastSelectedChannel = -1;
        /// <summary>
        /// Delays from the last CalculateAsync run. Each Delay is relative to the main cluster and
        /// Offset holds that cluster's absolute time, so Delay + Offset is the position on the time
        /// axis.
        /// </summary>
        private List<CalculatedPulseDelay> _delays = new List<CalculatedPulseDelay>();
        /// <summary>
        /// Sampling period shared by the UI thread and the worker. It is replaced by the device's
        /// WaveformSamplingPeriod when AllData is set, and by the owning record's Dt when a
        /// reflectogram group is selected.
        /// </summary>
        private double DT = 10; // ns

        /// <summary>
        /// Static, so the Accumulate setting is shared by every instance of this control.
        /// </summary>
        private static bool accumulate;

        private PulseGroupChannel _selectedChannel;
        /// <summary>
        /// Stack size handed to FullParallel.Single for the CWT work; 33554432 bytes is 32 × 1024 ×
        /// 1024, that is 32 MiB.
        /// </summary>
        const int MAXSTACKSIZE = 33554432;
        /// <summary>
        /// Cleared while this control changes the tree or cable length itself.
        /// designer_DataRefreshNeeded only reacts while it is true, so programmatic edits do not
        /// trigger a second length update, calculation and save.
        /// </summary>
        private bool _canHandleDistanceChange = true;

        /// <summary>
        /// Created on first use in GetSumPlotModel and reused after that.
        /// </summary>
        private OxyPalette _palette;

        /// <summary>
        /// Tag on the slider-driven markers, so HandleDefectSliderPositionChanged can remove
        /// exactly its own annotations before adding new ones.
        /// </summary>
        private const string MANUALLINETAG = "DEFECT";
        /// <summary>
        /// Tag of the end-of-cable marker, which StartOffsetChanged finds and replaces.
        /// </summary>
        private const string ENDOFLINE = "ENDOFLINE";
        /// <summary>
        /// Manual time shift in ns. It is added to the end-of-cable and slider markers and
        /// subtracted from double-click measurements. SyncAutoAnalysis sets it back to zero after
        /// each location run.
        /// </summary>
        private double _startOffset;
        #endregion

        #region ctor

        /// <summary>
        /// Makes the sidebar bind to this control, so the PropertyChanged events for ShortFactor,
        /// LineLenght and the other settings reach its controls.
        /// </summary>
        public CableControlRfmGroup()
        {
            this.InitializeComponent();
            _culture = Thread.CurrentThread.CurrentUICulture;
            this.sidebarRoot.DataContext = this;
            OxyExtensions.SetCustomController(this.plot);
        }

        /// <summary>
        /// The sender's Tag is the same tuple that SyncChannelSelection puts into polarBox.
        /// Reflectogram groups use the shared DT, and pulse groups use the group's own Dt.
        /// AmpFactor 1000 scales the waveform to match the mV axis label.
        /// </summary>
        private void spectrum_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                if (fe != null)
                {
                    var tag = fe.Tag as Tuple<IPulseGroup, string, Brush>;
                    if (tag != null)
                    {
                        var g1 = tag.Item1 as PulseGroup<RfmDataItem>;
                        if(g1!=null)
                        {
                            var w = new PulseSpectrumWindow(new SpectrumModel()
                            {
                                YAxisUnits = Tools.Properties.Resources.mV,
                                AmpFactor = 1000,
                                Waveform = g1.Average,
                                Dt = DT
                            })
                            {
                                Owner = Window.GetWindow(this)
                            };
                            w.ShowDialog();
                        }
                    }

                    var tag2 = fe.Tag as Tuple<IPulseGroup, string, Brush>;
                    if (tag2 != null)
                    {
                        var g1 = tag2.Item1 as PulseGroup<IComplexPulse>;
                        if (g1 != null)
                        {
                            var w = new PulseSpectrumWindow(new SpectrumModel()
                            {
                                YAxisUnits = Tools.Properties.Resources.mV,
                                AmpFactor = 1000,
                                Waveform = g1.Average,
                                Dt = tag2.Item1.Dt
                            })
                            {
                                Owner = Window.GetWindow(this)
                            };
                            w.ShowDialog();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure is shown to the user instead of leaving the click handler by an
                // exception.
                MessageBox.Show(exception.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public PdDisplay.RfmControlType RfmControlType => PdDisplay.RfmControlType.ResultGroup;

        /// <summary>
        /// Writes the tree with the current factor under the last selected channel, then saves the
        /// whole collection. It returns without effect when the database is undefined or not
        /// loaded, no channel has been chosen yet, or the tree is null.
        /// </summary>
        private void SaveDatabase(LocationTree tree)
        {
            if (!LocationShematicDatabase.IsDefined || _database == null || _lastSelectedChannel < 0 || tree == null)
                return;
            _database.SetTree(tree, _shortFactor, (uint)_lastSelectedChannel);
            LocationShematicDatabase.Save(_database);
        }

        /// <summary>
        /// Looks for a tree in this order: the schematic database entry of the channel, a tree
        /// built from the line settings, and a default tree. A database entry also overrides the
        /// factor, unless its VOP is NaN, and the length, which becomes the tree's maximum
        /// distance. Any exception gives null.
        /// </summary>
        private LocationTree LoadLocationTree(uint channel)
        {
            try
            {
                LocationTree tree = null;
                if (LocationShematicDatabase.IsDefined)
                {
                    if (_database == null || _databasePath != LocationShematicDatabase.Root)
                    {
                        // If loading yields nothing, an empty collection is used and _databasePath
                        // stays as it was, so the next call tries to load again.
                        _database = LocationShematicDatabase.Load();
                        if (_database == null)
                            _database = new LocationTreeWrappeerCollection();
                        else
                            _databasePath = LocationShematicDatabase.Root;
                    }

                    LocationTreeWrappeer wrapper = null;
                    if (_database != null)
                    {
                        wrapper = _database.GetWrapper(channel);
                        if (wrapper != null)
                            tree = wrapper.Tree;
                    }

                    if (wrapper != null && tree != null)
                    {
                        if (!double.IsNaN(wrapper.VOP))
                        {
                            _shortFactor = wrapper.VOP;
                            OnPropertyChanged(nameof(ShortFactor));
                        }

                        _lineLenght = tree.MaxDistance();
                        OnPropertyChanged(nameof(LineLenght));
                    }
                }

                if (tree == null)
                {
                    var sensors = new List<SensorDefinition>()
                    {
                        new SensorDefinition()
                        {
                            Channel = channel,
                            IsEnabled = true,
                            Key = "SENSOR"
                        }
                    };
                    // Only a line-settings segment on this channel gets a built tree. GetTree
                    // itself still falls back to a default tree when DeviceId does not match.
                    if (_lineSettings != null && _lineSettings.Any(l => l.Segments.Any(s => s.Channel == channel)))
                    {
                        tree = GetTree(sensors, _lineLenght, channel);
                    }
                    else
                    {
                        // The default tree is stored in the in-memory collection only. It is
                        // written to disk on the next SaveDatabase.
                        tree = LocationTree.Default(sensors, _lineLenght);
                        _database?.SetTree(tree, _shortFactor, channel);
                    }
                }

                return tree;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a single chain Start → joint elements → End. Each item's Distance is relative to
        /// the item before it. Sensor 0 goes on Start, and sensor 1, if given, goes on every
        /// element and on End.
        /// </summary>
        public LocationTree GetTree(IList<SensorDefinition> sensors, double distance, uint channel)
        {
            var result = new LocationTree();

            var start = new LocationTreeItem()
            {
                Type = LocationTreeItemType.Start
            };
            if (sensors != null && sensors.Count > 0)
            {
                start.Settings.Sensors.Add(sensors[0]);
            }
            result.Items.Add(start);
            double offset = 0;
            LocationTreeItem item;
            var sameDeviceId = false;
            // With no DeviceId no segment matches, so a 500 m default tree is returned.
            // DeviceId.Value below is therefore only reached when it is set.
            var pos = _lineSettings.FirstOrDefault(l =>
                l.Segments.Any(s => DeviceId != null && s.DeviceId == DeviceId.Value && s.Channel == channel));
            if (pos == null)
            {
                return LocationTree.Default(start.Settings.Sensors, 500);
            }

            pos.GetDistanceForCable(DeviceId.Value, (int)channel, out var @from, out var to);
            var segments = pos.Segments.OrderBy(s => Math.Min(s.From, s.To)).ToList();
            // When both this device and another device have segments on the line and this device's
            // segments reach further, sameDeviceId turns on mirroring of the joint positions.
            if (DeviceId != null && segments.Any(s => s.DeviceId == DeviceId.Value) &&
                segments.Any(s => s.DeviceId != DeviceId.Value))
            {
                var currentMax = segments.Where(s => s.DeviceId == DeviceId.Value).Max(i => Math.Max(i.From, i.To));
                var alienMax = segments.Where(s => s.DeviceId != DeviceId.Value).Max(i => Math.Max(i.From, i.To));
                sameDeviceId = currentMax > alienMax;
            }
            
            var joints = new List<KeyValuePair<DistJoint, double>>();
            // Only joints strictly between the cable's ends are used. A joint exactly at from or
            // to is left out.
            var items = segments.SelectMany(s => s.Joints).Where(j => j.Distance > @from && j.Distance < to);
            if (sameDeviceId)
            {
                // Mirrored positions: with distance 1000 and from 100, joints at 300 and 700 map
                // to 800 and 400.
                joints.AddRange(items.Select(j => new KeyValuePair<DistJoint, double>(j, distance - (j.Distance - @from))));
            }
            else
            {
                // Positions measured from the cable start: with from 100, joints at 300 and 700
                // map to 200 and 600.
                joints.AddRange(items.Select(j => new KeyValuePair<DistJoint, double>(j, j.Distance - @from)));
            }

            foreach (var d in joints.OrderBy(d => d.Value))
            {
                item = new LocationTreeItem() { Type = LocationTreeItemType.Element };
                if (!string.IsNullOrEmpty(d.Key.Name))
                {
                    item.Settings.Title = d.Key.Name;
                }
                switch (d.Key.Type)
                {
                    case JointType.Closed:
                        item.JointType = LocationTreeItemJointType.Closed;
                        break;
                    case JointType.Dirty:
                        item.JointType = LocationTreeItemJointType.Dirty;
                        break;
                    default:
                        item.JointType = LocationTreeItemJointType.Unknown;
                        break;
                }

                // Turns absolute positions into gaps between items. Sorted values 200 and 600 give
                // element distances 200 and 400, and the End below gets 1000 − 600 = 400.
                item.Distance = d.Value - offset;
                offset = d.Value;
                if (sensors != null && sensors.Count > 1)
                {
                    item.Settings.Sensors.Add(sensors[1]);
                }
                start.Items.Add(item);
                start = item;
            }
            item = new LocationTreeItem(){Type = LocationTreeItemType.End};
            item.Distance = distance - offset;
            if (sensors != null && sensors.Count > 1)
            {
                item.Settings.Sensors.Add(sensors[1]);
            }
            start.Items.Add(item);
            // Links each item to its parent once the chain is complete. Distance queries on the
            // tree rely on these links.
            result.SetParentsDown();
            return result;
        }

        /// <summary>
        /// Only a new reference takes effect. It updates DT, starts the refresh, and then clears
        /// _isRedrawed so that a later visibility change refreshes again.
        /// </summary>
        public IPdDevice<IComplexPulse> AllData
        {
            get
            {
                return _allData;
            }
            set
            {
                if (_allData!=value)
                {
                    _allData = value;
                    if(value!=null)
                    {
                        DT = value.WaveformSamplingPeriod;
                    }
                    HandleDataChanged();
                    _isRedrawed = false;
                }
            }
        }

        /// <summary>
        /// This event fires on both show and hide. HandleDataChanged itself returns while the
        /// control is hidden.
        /// </summary>
        private void CableControlRfm_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(!_isRedrawed)
            {
                HandleDataChanged();
            }
        }

        #endregion

        /// <summary>
        /// Resets the progress text to zero percent each time, so a finished run does not leave its
        /// last percentage on screen.
        /// </summary>
        private void SetBusy(bool busy)
        {
            this.downloadControl.Append(Tools.Properties.Resources.Processing, 0, true);
            this.downloadControl.IsBusy = busy;
        }

        /// <summary>
        /// Entry point for a full refresh. It is async void so property setters and events can call
        /// it. The guard skips the work while there is no data or the control is hidden, and old
        /// delays are dropped before the channels are rebuilt.
        /// </summary>
        public async void HandleDataChanged()
        {
            if (this._allData == null || !this.IsVisible)
            {
                return;
            }

            this._isRedrawed = true;
            this._delays = new List<CalculatedPulseDelay>();
            await this.HandleDataChangedAsync();
        }

        /// <summary>
        /// Lists the channels that can be analysed: enabled HF channels that have a usable pulse
        /// with waveform points under the current filter setting, or a reflectogram with items. The
        /// label shows configured names, otherwise a 1-based number, followed by the Q02 level in
        /// mV when it is positive.
        /// </summary>
        private async Task HandleDataChangedAsync()
        {
            try
            {
                this.SetBusy(true);
                if (this._allData.Waveform != null)
                {
                    // Waveform initialisation runs on the thread pool so the UI stays responsive.
                    await Task.Run(() => { this._allData.Waveform.Init(); });
                }
                var channels = new List<PulseGroupChannel>();
                var channelData = this._allData.Where(c =>
                    c.IsEnabled && c.IsHF && (c.Count(p =>
                                                  ComplexPulseTools.CanUsePulseWithFilterConfition(p,
                                                      Settings.Default.ShowFilteredOnly) &&
                                                  p is IPulseSource && ((IPulseSource)p).Points.Count > 0) > 0 ||
                                              c.Reflectogram != null && c.Reflectogram.Items.Any()));
                foreach (var channel in channelData)
                {
                    var name = this._channelNames.TryGetValue(channel.Number, out var s)
                        ? s
                        : $"{Tools.Properties.Resources.Channel} {channel.Number + 1}";
                    if (channel.Any())
                    {
                        // GetQ02 is scaled by 1000 to mV. For example 0.0123 becomes 12.3 and is
                        // shown as " [12 mV]".
                        var q02 = 1000 * await Task.Run(() => channel.GetQ02());
                        if (q02 > 0)
                            name += $@" [{Math.Round(q02)} {Tools.Properties.Resources.mV}]";
                    }

                    var pgChannel = new PulseGroupChannel()
                    {
                        Number = channel.Number,
                        Name = name
                    };

                    channels.Add(pgChannel);
                }

                if (channels.Count > 0)
                {
                    // Setting the selection raises channelCombo_SelectionChanged, which loads the
                    // tree and runs the group calculation. The previously used channel is picked
                    // again when it still exists, otherwise the first one.
                    channelCombo.ItemsSource = channels.OrderBy(i => i.Number).ToArray();
                    var ch = channels.FirstOrDefault(n => n.Number == this._lastSelectedChannel);
                    if (ch == null)
                        channelCombo.SelectedIndex = 0;
                    else
                        channelCombo.SelectedItem = ch;
                    this.placeholderTable.Visibility = Visibility.Collapsed;
                    this.contentTable.Visibility = Visibility.Visible;
                }
                else
                {
                    // No usable channel: every view is emptied and the placeholder is shown in
                    // place of the content.
                    this.channelCombo.ItemsSource = null;
                    this.plot.Model = null;
                    this.polarBox.ItemsSource = null;
                    this.prpd.ItemsSource = null;
                    this.prpd.Text = null;
                    this.placeholderTable.Visibility = Visibility.Visible;
                    this.contentTable.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                this.SetBusy(false);
            }
        }

        /// <summary>
        /// Returns the configured name or a 1-based label, so channel 0 shows as "Channel 1".
        /// </summary>
        public string GetChannelName(int channel)
        {
            if (this._channelNames != null && this._channelNames.ContainsKey(channel))
                return this._channelNames[channel];
            return $"{Tools.Properties.Resources.Channel} {channel + 1}";
        }

        public Dictionary<int, string> ChannelNames
        {
            get { return this._channelNames; }
            set { this._channelNames = value; }
        }

        public bool IsAmplitudeInNc { get; set; }

        /// <summary>
        /// Used to find this device's segments in LineSettings. While it is null, no cable length
        /// is taken from the line settings and GetTree returns its default.
        /// </summary>
        public long? DeviceId { get; set; }

        public List<DistObject> LineSettings
        {
            get
            {
                return _lineSettings;
            }
            set
            {
                _lineSettings = value;
            }
        }

        public double MaxAmp { get; set; }

        public double MinAmp { get; set; }
        public LineSettingsSummary SettingsSummary { get; set; }

        /// <summary>
        /// Sensor offset used by AutoAnalysis and the slider markers. A new value is written to
        /// settings only when it differs from the stored one, and it does not start a
        /// recalculation.
        /// </summary>
        public double SensorPosition
        {
            get
            {
                return _sensorPosition;
            }
            set
            {
                if (this._sensorPosition != value)
                {
                    this._sensorPosition = value;
                    if (Settings.Default.SensorPosition != value)
                    {
                        Settings.Default.SensorPosition = value;
                        Settings.Default.Save();
                    }
                    this.OnPropertyChanged(nameof(SensorPosition));
                }
            }
        }

        /// <summary>
        /// Values outside 1..5 are rejected. PropertyChanged is still raised, so a bound editor
        /// shows the kept value again. An accepted value is persisted and rescales the tree to the
        /// current length.
        /// </summary>
        public double ShortFactor
        {
            get { return this._shortFactor; }
            set
            {
                if (this._shortFactor != value)
                {
                    if (value < 1 || value > 5)
                    {
                        this.OnPropertyChanged(nameof(ShortFactor));
                        return;
                    }

                    this._shortFactor = value;
                    Settings.Default.CableFactor = value;
                    Settings.Default.Save();
                    this.OnPropertyChanged(nameof(ShortFactor));
                    this.CableParametersChanged();
                }
            }
        }

        /// <summary>
        /// A new length is persisted, and the tree's distances are scaled to it by
        /// CableParametersChanged.
        /// </summary>
        public double LineLenght
        {
            get { return this._lineLenght; }
            set
            {
                if (this._lineLenght != value)
                {
                    this._lineLenght = value;
                    Settings.Default.CableLenght = value;
                    Settings.Default.Save();
                    this.OnPropertyChanged(nameof(LineLenght));
                    this.CableParametersChanged();
                }
            }
        }

        /// <summary>
        /// Changing it reruns group detection and the calculation for the current channel.
        /// </summary>
        public bool AutoLocation
        {
            get
            {
                return _autoLocation;
            }
            set
            {
                if(_autoLocation!=value)
                {
                    _autoLocation = value;
                    OnPropertyChanged(
                        nameof(Accumulate));
                    this.RecalculateChannel();
                }
            }
        }

        /// <summary>
        /// Chooses between the filtered CWT trace and the averaged pulse in the plot. The setting
        /// is read from settings at start but not written back here.
        /// </summary>
        public bool DisplayCTWaveform
        {
            get
            {
                return _displayCTWaveform;
            }
            set
            {
                if(_displayCTWaveform!=value)
                {
                    _displayCTWaveform = value;
                    this.OnPropertyChanged(nameof(DisplayCTWaveform));
                    this.RecalculateChannel();
                }
            }
        }

        /// <summary>
        /// Reads and writes the static field, but only this instance raises PropertyChanged and
        /// recalculates.
        /// </summary>
        public bool Accumulate
        {
            get { return accumulate; }
            set
            {
                if (accumulate != value)
                {
                    accumulate = value;
                    OnPropertyChanged(nameof(Accumulate));
                    this.RecalculateChannel();
                }
            }
        }

        /// <summary>
        /// Scales every distance in the tree so that its total length matches _lineLenght. For
        /// example, old length 1200 and new length 600 give relation 2, so a joint gap of 300
        /// becomes 150. With no tree loaded, the call ends in the catch and nothing changes.
        /// </summary>
        private void CableParametersChanged()
        {
            try
            {
                this._canHandleDistanceChange = false;
                var oldLenght = this._tree.MaxDistance();
                // A tree of zero length cannot be rescaled by ratio, nor a tree to a zero length
                // (an infinite relation), so it is left untouched.
                if (oldLenght == 0 || this._lineLenght == 0)
                {
                    return;
                }
                var relation = oldLenght/this._lineLenght;
                // Top-level items plus all their descendants, with Distinct so that no item is
                // divided twice.
                var items = this._tree.Items.Concat(this._tree.Items.SelectMany(i=>i.AllItems())).Distinct();
                foreach (var item in items)
                {
                    item.Distance /= relation;
                }
                this.designer.Redraw();
                this.RecalculateChannel();
                this.SaveDatabase(this.designer.Tree);
            }
            catch
            {
                // ignored
            }
            finally
            {
                this._canHandleDistanceChange = true;
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Parses the segment's XML settings once and caches the result in segment.Tag. Empty or
        /// unreadable settings give a fresh default object, which is not cached, so the parse is
        /// tried again next time.
        /// </summary>
        public static CableTemperatureSettings GetLineSettings(DistSegment segment)
        {
            try
            {
                var tag = segment.Tag as CableTemperatureSettings;
                if (tag != null)
                    return tag;
                if (!string.IsNullOrEmpty(segment.Settings))
                {
                    tag = CableTemperatureSettings.FromXml(segment.Settings);
                    segment.Tag = tag;
                }
                if (tag == null) return new CableTemperatureSettings();
                return tag;
            }
            catch
            {
                return new CableTemperatureSettings();
            }
        }
        
        #region Строим график

        /// <summary>
        /// With a DeviceId and line settings, the factor and length of the first segment on this
        /// channel number are assigned to the fields directly. This skips the setters, so nothing
        /// is persisted or rescaled. LoadLocationTree runs afterwards and can override both from
        /// the database.
        /// </summary>
        private void channelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var obj = this.channelCombo.SelectedItem;
                var channel = obj as PulseGroupChannel;
                if (channel != null)
                {
                    _lastSelectedChannel = channel.Number;
                    if (_lineSettings != null)
                    {
                        if (DeviceId != null)
                        {
                            var pos = _lineSettings.FirstOrDefault(l => l.Segments.Any(s => s.Channel == channel.Number));
                            if (pos != null)
                            {
                                if (DeviceId != null)
                                {
                                    var segment = pos.Segments.FirstOrDefault(s => s.Channel == channel.Number);
                                    if (segment != null)
                                    {
                                        _shortFactor = GetLineSettings(segment).Vop;
                                        OnPropertyChanged(nameof(ShortFactor));
                                    }
                                    // Only the returned length is used here. The from/to bounds
                                    // are used by GetTree.
                                    _lineLenght = pos.GetDistanceForCable(DeviceId.Value, channel.Number, out var from, out var to);
                                    OnPropertyChanged(nameof(LineLenght));
                                }
                            }
                        }
                    }
                    _selectedChannel = channel;
                    if (_selectedChannel != null)
                    {
                        _tree = this.LoadLocationTree((uint) this._selectedChannel.Number);
                        designer.Draw(this._tree);
                        RecalculateChannel();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// async void so that setters can start a recalculation without awaiting it. It does
        /// nothing until a channel has been selected.
        /// </summary>
        private async void RecalculateChannel()
        {
            if(this._selectedChannel !=null)
            {
                await this.HandleChannelSelection(this._selectedChannel);    
            }
        }

        /// <summary>
        /// Chooses the source to group. A reflectogram uses its records and its own CanAccumulate
        /// flag, and no minimum group size. Otherwise, when Accumulate is on and accumulation is
        /// needed, pre-built comparable groups are used. If not, the raw pulses are used, limited
        /// to usable ones when ShowFilteredOnly is set. Detection and the high-amplitude selection
        /// run on the thread pool.
        /// </summary>
        private async Task HandleChannelSelection(PulseGroupChannel channel)
        {
            try
            {
                this.SetBusy(true);
                var c = this._allData?.FirstOrDefault(i => i.Number == channel.Number);
                if (c != null)
                {
                    IPulseGroupDetecter groupDetector = null;
                    var maxPulseCount = 5;
                    bool canAccumulate = true;
                    if (c.Reflectogram != null && c.Reflectogram.Items.Count>0)
                    {
                        canAccumulate = c.Reflectogram.CanAccumulate;
                        groupDetector = new PulseGroupDetecter<RfmDataItem>(c.Reflectogram.Items,
                            p => p.Signal, p => p.Signal.Max(s => Math.Abs(s)), DT) {CanAccumulate= canAccumulate };
                        maxPulseCount = 0;
                    }
                    else
                    {
                        if (Accumulate &&
                            PulseWaveformAccumulator.AccumulationNeeded(c, ShortFactor, LineLenght, 2))
                        {
                            var accumulated = await Task.Run(() =>
                            {
                                return PulseWaveformAccumulator.GetComparableGroups(c, ShortFactor, LineLenght);
                            });
                            groupDetector = new PulseGroupDetecter<IComplexPulse>(accumulated, p => (p as RelativePulseGroup)?.SourceSum,
                                p => Math.Abs(p.ActualAmplitude), DT);
                        }
                        else
                        {
                            var src = c.AsEnumerable<IComplexPulse>();
                            if (Settings.Default.ShowFilteredOnly)
                                src = c.Where(i => i.CanUsePulse());
                            groupDetector = new PulseGroupDetecter<IComplexPulse>(src,
                                p => ((IPulseSource)p)?.Points.Select(i => i.Y).ToArray(),
                                p => Math.Abs(p.ActualAmplitude), DT);
                        }
                    }
                    try
                    {
                        // Progress is attached only for this run and detached in finally, so later
                        // runs do not report through a stale detector.
                        groupDetector.Progress += Detector_Progress;
                        var groups = await Task.Run(()=> groupDetector.Devide(0.5, 32).ToArray());
                        if (canAccumulate)
                        {
                            // все подгруппы (результаты кластеризации по признаку "сходства полигонов") содержат по одному пулу
                            if (groups.All(g => g.Items.Count == 1))
                            {
                                // Keeps at most the first five one-pulse groups, by their index.
                                groups = groups
                                    .Select((g, i) => new {I = i, G = g})
                                    .Where(i => i.I < 5)
                                    .Select(i => i.G)
                                    .ToArray();
                            }
                            else if (groups.Length > 3) // исключаем случайные полигоны от рассчетов
                            {
                                // Only applies with more than three groups. Groups with no more
                                // than maxPulseCount items are dropped, and the rest are ranked by
                                // count × peak of the average. For example, 10 items at peak 0.02
                                // (score 0.2) rank above 40 items at peak 0.004 (score 0.16).
                                groups = groups.Where(a => a.Items.Count > maxPulseCount)
                                    .OrderByDescending(g => g.Items.Count*g.Average.Max(a => Math.Abs(a))).ToArray();
                            }
                        }

                        foreach (var g in groups)
                        {
                            // Runs the high-amplitude selection one group at a time, each awaited
                            // on the thread pool.
                            g.HighAmpPulses = await Task.Run(()=> g.GetPulsesWithHighAmp(GetPulseAmplitude, 0.2));
                        }
                        this.SyncChannelSelection(groups, channel, canAccumulate);
                    }
                    finally
                    {
                        groupDetector.Progress -= this.Detector_Progress;
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Pulse-based groups use the absolute ActualAmplitude of the source pulse. Other groups
        /// use the peak absolute sample of the waveform, which is 0 for an empty waveform.
        /// </summary>
        private static double GetPulseAmplitude(IGroupPulse pulse)
        {
            var complexPulse = pulse as GroupPulse<IComplexPulse>;
            if (complexPulse != null)
            {
                return Math.Abs(complexPulse.Source.ActualAmplitude);
            }

            double result = 0;
            for (var i = 0; i < pulse.Waveform.Length; i++)
            {
                result = Math.Max(result, Math.Abs(pulse.Waveform[i]));
            }

            return result;
        }

        /// <summary>
        /// Detector progress is a fraction and is shown as a percentage. Any exception while
        /// updating the display is swallowed, so progress reporting cannot stop the detection.
        /// </summary>
        private void Detector_Progress(object sender, PulseGroupDetecterEventArgs e)
        {
            try
            {
                this.downloadControl.Append(Tools.Properties.Resources.Processing, e.Progress * 100, false);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Fills polarBox with one labelled entry per group. The percentage compares the group's
        /// high-amplitude count with all records of the channel, reflectogram items when there is a
        /// reflectogram, pulses otherwise. For example, 12 of 48 gives 25%. With no groups the
        /// views are cleared, and the channel keeps its previous groups.
        /// </summary>
        private void SyncChannelSelection(IPulseGroup[] groups, PulseGroupChannel channel, bool canAccumulate)
        {
            try
            {
                if (groups == null || groups.Length == 0)
                {
                    this.plot.Model = null;
                    this.polarBox.ItemsSource = null;
                    this.prpd.ItemsSource = null;
                    return;
                }
                channel.Clear();
                channel.AddRange(groups);

                List<Tuple<IPulseGroup, string, Brush>> items = new List<Tuple<IPulseGroup, string, Brush>>();
                for (int i = 0; i < channel.Groups.Count; i++)
                {
                    var group = channel.Groups[i];
                    var pulseCount = group.HighAmpPulses.Items.Count;
                    PdChannel<IComplexPulse> c =
                        this.AllData.FirstOrDefault(p => p.Number == channel.Number);

                    var allCount = c.Reflectogram != null
                        ? c.Reflectogram.Items.Count
                        : c.Count;

                    var percent = Math.Round((double) pulseCount/allCount*100);

                    string s;
                    var brush = Brushes.DodgerBlue;
                    if (!canAccumulate)
                    {
                        // Non-accumulating reflectogram groups whose record has an AverageCount
                        // show that count and no percentage.
                        if (group.Source is GroupPulse<RfmDataItem> sum && sum.Source.AverageCount.HasValue)
                        {
                            s = $@"{Tools.Properties.Resources.Group} {i + 1}: {Tools.Properties.Resources.PulseCount}: {sum.Source.AverageCount.Value}";
                        }
                        else
                        {
                            s = $@"{Tools.Properties.Resources.Group} {i + 1}: {Tools.Properties.Resources.PulseCount}: {pulseCount} ({percent}%)";
                        }
                    }
                    else
                    {
                        s = $@"{Tools.Properties.Resources.Group} {i + 1}: {Tools.Properties.Resources.PulseCount}: {pulseCount} ({percent}%)";
                    }

                    // Scan-pulse records are tagged and shown in green, other records with a
                    // trigger time show that time in red, and everything else stays DodgerBlue.
                    if (group.Source is GroupPulse<RfmDataItem> primy &&
                        primy.Source.Trigger == RfmTriggerType.ScanPulse)
                    {
                        s += " (" + Tools.Properties.Resources.ScanPulse + ")";
                        brush = Brushes.Green;
                    }
                    else if (group.Source is GroupPulse<RfmDataItem> rfmSource && rfmSource.Source.TriggerTime.HasValue)
                    {
                        s += string.Format(" ({0})", rfmSource.Source.TriggerTime.Value);
                        brush = Brushes.Red;
                    }

                    items.Add(new Tuple<IPulseGroup, string, Brush>(
                        channel.Groups[i], s, brush));
                }
                this.polarBox.ItemsSource = items;
                // Resetting to −1 before 0 makes sure SelectionChanged fires even when index 0 was
                // already selected, so the first group is always calculated.
                this.polarBox.SelectedIndex = -1;
                this.polarBox.SelectedIndex = 0;

                if (_channelNames != null)
                {
                    this.designer.SensorNames = new[] {new SensorId() {Channel = (uint)channel.Number, Key = "SENSOR", Name = this.GetChannelName(channel.Number)}};
                    this.designer.Redraw();
                }
                if (items.Count == 0)
                {
                    this.plot.Model = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void polarBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.StartCalculation();
        }

        /// <summary>
        /// Applies the matrix corrections in order: channel shift, then the optional additional
        /// shift, then the user's phase correction when it differs from the channel phase. Without
        /// a matrix the phase is returned unchanged.
        /// </summary>
        private static double GetPhase(double sourcePhase, IPdMatrix matrix)
        {
            if (matrix == null)
                return sourcePhase;

            var result = ComplexPulseTools.ShiftPhase(sourcePhase, matrix.ChannelShift);
            if (matrix.AdditionalShift.HasValue)
            {
                result = ComplexPulseTools.ShiftPhase(result, matrix.AdditionalShift.Value);
            }
            if (matrix.ChannelPhaseUser != matrix.ChannelPhase)
            {
                result = ComplexPulseTools.ShiftPhase(result, matrix.ChannelPhase, matrix.ChannelPhaseUser);
            }
            return result;
        }

        /// <summary>
        /// Starts CalculateAsync on the thread pool with the selected tuple as its state and does
        /// not wait for it. Its results come back through the dispatcher. Meanwhile the
        /// phase-resolved view is filled at once: pulse groups highlight their high-amplitude
        /// pulses against the rest of the channel, and reflectogram groups show the channel matrix
        /// with the acceptance ranges of the record.
        /// </summary>
        private void StartCalculation()
        {
            try
            {
                var tag = this.polarBox.SelectedItem as Tuple<IPulseGroup, string, Brush>;
                if (tag != null)
                {
                    this.resultBox.Visibility = Visibility.Collapsed;
                    this.SetBusy(true);
                    // DT is taken from the owning record before the calculation starts, so it
                    // uses that record's sampling period.
                    if (tag.Item1 is PulseGroup<RfmDataItem> rg && rg.Items.Count > 0 &&
                        rg.Items[0] is GroupPulse<RfmDataItem> rp && rp.Source is RfmDataItem rs)
                    {
                        DT = rs.Owner.Dt;
                    }
                    Task.Factory.StartNew(CalculateAsync, tag);
                    if (this._selectedChannel == null)
                    {
                        return;
                    }
                    var channel = this._allData.FirstOrDefault(d => d.Number == this._selectedChannel.Number);
                    if (channel == null)
                    {
                        return;
                    }

                    if (tag.Item1 is PulseGroup<IComplexPulse> src)
                    {
                        var pulses = src.HighAmpPulses.Items.OfType<GroupPulse<IComplexPulse>>().Select(i => i.Source)
                            .ToArray();
                        prpd.Mode = PRPDMode.Regular;
                        prpd.CrossPulseSelection = channel.Except(pulses).ToArray();
                        prpd.ItemsSource = pulses;
                        prpd.Text = _selectedChannel.Name;
                    }
                    else
                    {
                        var matrix = this._allData?.Matrix
                            ?.FirstOrDefault(i => i.Channel == this._selectedChannel.Number);
                        var g = tag.Item1 as PulseGroup<RfmDataItem>;
                        if (g != null && g.Items.Count > 0)
                        {
                            if (g.Items[0] is GroupPulse<RfmDataItem> p && p.Source is RfmDataItem source)
                            {
                                prpd.Areas.Clear();
                                if (source.Owner.Parameters.HasNegativeRange)
                                {
                                    // Negative range in translucent red. Phases are corrected like
                                    // the matrix, and amplitudes are scaled by 1000 to the mV
                                    // axis.
                                    prpd.Areas.Add(new PDArea()
                                    {
                                        From = GetPhase(source.Owner.Parameters.PhaseRangeNegative.Min, matrix),
                                        To = GetPhase(source.Owner.Parameters.PhaseRangeNegative.Max, matrix),
                                        AmpFrom = source.Owner.Parameters.AmpRangeNegative.Min*1000,
                                        AmpTo = source.Owner.Parameters.AmpRangeNegative.Max*1000,
                                        Color = OxyColor.FromArgb(50, 255, 0, 0)
                                    });
                                }

                                if (source.Owner.Parameters.HasPositiveRange)
                                {
                                    // Positive range, drawn in translucent green the same way.
                                    prpd.Areas.Add(new PDArea()
                                    {
                                        From = GetPhase(source.Owner.Parameters.PhaseRangePositive.Min, matrix),
                                        To = GetPhase(source.Owner.Parameters.PhaseRangePositive.Max, matrix),
                                        AmpFrom = source.Owner.Parameters.AmpRangePositive.Min*1000,
                                        AmpTo = source.Owner.Parameters.AmpRangePositive.Max*1000,
                                        Color = OxyColor.FromArgb(50, 0, 255, 0)
                                    });
                                }
                            }
                        }

                        prpd.Mode = PRPDMode.Matrix;
                        prpd.CrossPulseSelection = null;
                        prpd.ItemsSource = matrix;
                        prpd.Text = _selectedChannel.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Drops the references to the tree and the database collection.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this._tree = null;
                this._database = null;
                new CultureInfo("en");
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Average of the selected group's high-amplitude subset, or of the whole group when that
        /// subset is null. Returns null when no group is selected.
        /// </summary>
        public double[] AveragePulseData
        {
            get
            {
                if (polarBox.SelectedItem is Tuple<IPulseGroup, string, Brush> tag)
                {
                    var group = tag.Item1.HighAmpPulses;
                    if (group == null)
                        group = tag.Item1;
                    return group?.Average;
                }

                return null;
            }
        }

        /// <summary>
        /// Runs on a worker thread. It transforms the high-amplitude average with the CWT
        /// processor, finds reflection pulses for the cable length, turns them into delays relative
        /// to the main cluster, and builds the plot model. Each UI update goes through
        /// Dispatcher.BeginInvoke, and the busy flag is cleared there in finally whatever happens.
        /// </summary>
        private void CalculateAsync(object state)
        {
            try
            {
                var tag = state as Tuple<IPulseGroup, string, Brush>;
                if (tag != null)
                {
                    var group = tag.Item1;
                    if (group == null)
                    {
                        return;
                    }
                    var poly = group.HighAmpPulses;
                    var avg = poly.Average;
                    var proc = new CWTSignalProcessor(avg, this.DT, true);
                    proc.Process();
                    List<PulseSubdvisionResult> pulses = null;
                    double[] filtered = null;
                    // FindPulses runs inside FullParallel.Single with the MAXSTACKSIZE stack, and
                    // its results are captured through the closure variables.
                    FullParallel.Single(proc, MAXSTACKSIZE, i =>
                    {
                        proc.Process();
                        pulses = proc.FindPulses(out filtered, this.DT, this._lineLenght);
                    });

                    if (!AutoLocation)
                    {
                        pulses?.Clear();
                    }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetBusy(true);
                    }));
                    var delays = new List<CalculatedPulseDelay>();
                    double startOffset = 0;
                    // Sample index × DT gives ns. With DT 10, main cluster at sample 50 and
                    // another pulse at sample 170, the delays 500 and 1700 become 0 and 1200, each
                    // with Offset 500. If several pulses are main clusters, the last one sets the
                    // offset.
                    foreach (var subdvisionResult in pulses)
                    {
                        var d = new CalculatedPulseDelay()
                        {
                            Amp = subdvisionResult.Magnitude,
                            Delay = subdvisionResult.ActualTime*DT
                        };
                        delays.Add(d);
                        if (subdvisionResult.IsMainCluster)
                        {
                            startOffset = d.Delay;
                        }
                    }
                    foreach (var delay in delays)
                    {
                        delay.Delay -= startOffset;
                        delay.Offset = startOffset;
                    }
                    // Assigned before GetSumPlotModel, which reads _delays for the end-of-cable
                    // marker.
                    this._delays = delays;

                    var res = proc.Forward();
                    var matrix = res.FreqTimeMatrix;
                    var model = GetSumPlotModel(poly.Average, matrix, delays, this.DT, proc.CutOffMatrix, pulses, filtered);
                    Dispatcher.BeginInvoke(new Action<PlotModel, double[]>((m, p) =>
                        {
                            // The warning appears when the round-trip time over the cable is
                            // longer than the recorded waveform. For example, 2000 samples at 10
                            // ns cover 20000 ns.
                            var minValid = CWTReflectometer.GetDoubleFlight(this._lineLenght, this._shortFactor);
                            this.warningMessage.Visibility = minValid > p.Length*this.DT
                                ? Visibility.Visible
                                : Visibility.Collapsed;
                            // The handler moves from the old model to the new one, so a replaced
                            // model does not keep calling back into this control.
                            if (this.plot.Model != null)
                            {
                                this.plot.Model.MouseDown -= M_MouseDown;
                            }
                            this.plot.Model = m;
                            m.MouseDown += M_MouseDown;
                        }), model, poly.Average);
                    AutoAnalysis(tag.Item1);
                }
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action<Exception>(e =>
                {
                    MessageBox.Show(e.Message, Window.GetWindow(this).Title, MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                }), ex);
            }
            finally
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetBusy(false);
                }));
            }
        }

        /// <summary>
        /// A left double-click on the plot converts the clicked time into cable length: the start
        /// offset is removed, the result is halved for the round trip, and divided by ns per metre.
        /// For example, 1200 ns at 6 ns/m gives 1200 / 2 / 6 = 100 m.
        /// </summary>
        private void M_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1 && e.ChangedButton == OxyMouseButton.Left)
                {
                    if (this.plot.Model != null)
                    {
                        var l0 = this.plot.Model.Series.FirstOrDefault() as XYAxisSeries;
                        if (l0 == null)
                        {
                            return;
                        }
                        var pos = l0.InverseTransform(e.Position);
                        e.Handled = true;
                        var distance = pos.X - this._startOffset;
                        var nsPerMeter = CWTReflectometer.GetNsPerMeter(this._shortFactor);
                        var meters = (distance / 2/ nsPerMeter);
                        MessageBox.Show(
                            $"{string.Format( Tools.Properties.Resources.CalculatedCableLength, Math.Round(meters,1))}",
                            Window.GetWindow(this)
                                .Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Runs on the worker thread after CalculateAsync. It passes clones of _delays, so whatever
        /// GetPulseLocation does to them leaves the list behind the plot markers unchanged. A
        /// failure leaves location as NaN, and the result is always posted to the UI.
        /// </summary>
        private void AutoAnalysis(IPulseGroup pulse)
        {
            double location = double.NaN;
            double maxValid = double.MinValue;
            try
            {
                var lineElements = SelectElements();
                List<CalculatedPulseDelay> del = new List<CalculatedPulseDelay>();
                foreach (var d in this._delays)
                {
                    var clone = d.Clone();
                    del.Add(clone);
                }

                var frequencyMhz = PulseFrequencyCalculator.GetFrequencyMhz(pulse.Average, DT, true);

                location = CWTReflectometer.GetPulseLocation(lineElements, del, this._lineLenght, this._shortFactor,
                    this._sensorPosition, frequencyMhz, out maxValid,false);
            }
            catch
            {
                // ignored
            }
            finally
            {
                this.Dispatcher.BeginInvoke(new Action<double, double>(this.SyncAutoAnalysis), location, maxValid);
            }
        }

        /// <summary>
        /// NaN means no location, shown in grey with no Tag. Otherwise the metres go into Tag for
        /// resultBox clicks, the slider moves there, and "&lt;=" is added when the value is below
        /// maxValid. For example, 84.26 with maxValid 100 shows as "&lt;=84.3m".
        /// </summary>
        private void SyncAutoAnalysis(double meters, double maxValid)
        {
            try
            {
                _startOffset = 0;
                OnPropertyChanged(nameof(StartOffset));
                if (double.IsNaN(meters))
                {
                    this.resultBox.Text = Tools.Properties.Resources.AutoLocationNoResult;
                    this.resultBox.Foreground = new SolidColorBrush(Colors.Gray);
                    this.resultBox.Tag = null;
                }
                else
                {
                    this.resultBox.Tag = meters;
                    this.resultBox.Text =
                        $@"{Tools.Properties.Resources.LocationResults}: {(meters < maxValid ? @"<=" : string.Empty)}{Math.Round(meters, 1)}m";
                    this.resultBox.Foreground = new SolidColorBrush(Colors.Red);
                    this.designer.SetSliderPosition(meters);
                }
            }
            catch
            {
                this.resultBox.Tag = null;
            }
            finally
            {
                this.resultBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Picks, among the peaks found in windows of 20, the one with the most Y × Value weight
        /// within ±5 of its X, and refines meters with a weighted average around it. meters is left
        /// unchanged when no peak is found.
        /// </summary>
        private static List<P2D> GetMetersByLine(ref double meters, List<P2D> weighLine)
        {
            var foundPeaks = FindPeaks(weighLine, 20);
            if (foundPeaks.Count > 0)
            {
                var found = foundPeaks.Select(p => new
                {
                    p.X,
                    Pow = Power(weighLine.Where(l => l.X > p.X - 5 && l.X < p.X + 5))
                })
                    .OrderByDescending(i => i.Pow)
                    .FirstOrDefault();
                if (found != null)
                {
                    meters = CWTReflectometer.GetWeightLineXAvg(weighLine, found.X, 5);
                }
            }

            return foundPeaks;
        }

        static double Power(IEnumerable<P2D> points)
        {
            double result = 0;
            foreach (var p in points)
            {
                result += p.Y*p.Value;
            }

            return result;
        }

        /// <summary>
        /// Keeps a point when its Y equals the largest absolute Y in a window of rangeOfPeaks
        /// starting range/2 before it. Only non-zero, positive maxima qualify. With rangeOfPeaks
        /// 20, index 25 is tested against indices 15–34, and indices up to 10 against 0–19. A
        /// repeat of the last kept Y within rangeOfPeaks in X is skipped.
        /// </summary>
        public static List<P2D> FindPeaks(List<P2D> values, int rangeOfPeaks)
        {
            var result = new List<P2D>();

            if (values.Count == 0)
                return result;

            P2D p;
            IEnumerable<P2D> e;
            var range = rangeOfPeaks/2;
            for (var i = 0; i < values.Count; i++)
            {
                p = values[i];
                if (p.Y == 0) continue;
                e = values;
                if (i > range)
                {
                    e = e.Skip(i - range);
                }
                e = e.Take(rangeOfPeaks);
                if (e.Count() <= 0) continue;
                if (p.Y == e.Max(j => Math.Abs(j.Y)))
                {
                    if (result.Count <= 0 || (p.Y != result[result.Count - 1].Y ||
                                              !(Math.Abs(p.X - result[result.Count - 1].X) < rangeOfPeaks)))
                    {
                        result.Add(values[i]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Linear map of value from [min, max] to [minScale, maxScale]. For example, 5 in [0, 10]
        /// maps to 150 in [100, 200]. Equal min and max give a non-finite result.
        /// </summary>
        static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            return minScale + (value - min)/(max - min)*(maxScale - minScale);
        }

        /// <summary>
        /// Flips the second dimension and compresses magnitudes with power 0.9. For example, with h
        /// 4, data[i,0] = −16 lands in result[i,3] as 16^0.9 ≈ 12.13.
        /// </summary>
        static double[,] Reverse(double[,] data)
        {
            var w = data.GetLength(0);
            var h = data.GetLength(1);
            var result = new double[w, h];
            for (var i = 0; i < w; i++)
                for (var j = 0; j < h; j++)
                    result[i, h - 1 - j] = Math.Pow(Math.Abs(data[i, j]), 0.9);
            return result;
        }


        /// <summary>
        /// Vertical marker at time x. It is drawn below the series unless behind is false, and gets
        /// a label only when text is not empty.
        /// </summary>
        private static LineAnnotation GetAnnotation(double x, OxyColor color, double thickness, bool behind = true,
            string text = null)
        {
            var result = new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
            };
            if (behind)
            {
                result.Layer = AnnotationLayer.BelowSeries;
            }

            result.X = x;
            result.Color = color;
            result.StrokeThickness = thickness;
            if (!string.IsNullOrEmpty(text))
            {
                result.Text = text;
            }

            return result;
        }

        /// <summary>
        /// Plots the result on a time axis in ns with amplitudes in mV (×1000). It adds a red
        /// marker for each delay at its absolute time and a purple end-of-cable marker at offset +
        /// round-trip time + _startOffset. The offset is the Delay of a single delay, or the
        /// smallest Offset when there are several.
        /// </summary>
        private PlotModel GetSumPlotModel(double[] avg, double[,] matrix, List<CalculatedPulseDelay> delays, double dt, double cutoff, List<PulseSubdvisionResult> pulses, double[] filtered)
        {
            // Runs on a worker thread, so the captured UI culture is applied here before any axis
            // text is formatted.
            Thread.CurrentThread.CurrentCulture = this._culture;
            Thread.CurrentThread.CurrentUICulture = this._culture;
            var result = new PlotModel();
            var legend = new Legend()
            {
                LegendPosition = LegendPosition.TopRight
            };
            result.Legends.Add(legend);
            if (this._palette == null)
            {
                this._palette = OxyPalettes.Jet(512);
            }

            HeatMapSeries heatMap = null;
            const int pulseK = 1000;
            var twoColor = true;
            var height = matrix.GetLength(1);
            var y = new LinearAxis()
            {
                TickStyle = TickStyle.Inside,
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Title = Tools.Properties.Resources.mV ?? ""
            };
            result.Axes.Add(y);
            var x = new LinearAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                Title = Tools.Properties.Resources.Ns ?? "",
                TickStyle = TickStyle.Inside
            };
            result.Axes.Add(x);

            foreach (var avgDelay in delays)
            {
                result.Annotations.Add(GetAnnotation(avgDelay.Delay + avgDelay.Offset, OxyColors.Red, 2, false));
            }

            var first = delays.OrderBy(d => d.Delay).FirstOrDefault();
            if (first != null)
            {
                double offset = 0;
                if (_delays.Count > 0)
                {
                    if (_delays.Count == 1)
                    {
                        offset = _delays[0].Delay;
                    }
                    else
                    {
                        offset = _delays.Min(d => d.Offset);
                    }
                }

                result.Annotations.Add(new LineAnnotation()
                {
                    Tag = ENDOFLINE,
                    Text = Tools.Properties.Resources.EndOfCable,
                    Type = LineAnnotationType.Vertical,
                    Layer = AnnotationLayer.AboveSeries,
                    Color = OxyColors.Purple,
                    StrokeThickness = 2,
                    X = offset + CWTReflectometer.GetDoubleFlight(_lineLenght, _shortFactor) + _startOffset,
                });
            }

            if (avg != null && avg.Length > 0)
            {
                var lineAvg = new FilteredLine
                {
                    StrokeThickness = 2,
                    Color = OxyColors.Blue,
                    Decimator = Decimator.Decimate,
                    Title = Tools.Properties.Resources.AveragedPulses
                };
                if (twoColor)
                {
                    lineAvg.Color = OxyColors.DodgerBlue;
                }

                var minAvg = avg.Min();
                var maxAvg = avg.Max();

                if (heatMap != null)
                {
                    heatMap.Y0 = minAvg*pulseK;
                    heatMap.Y1 = maxAvg*pulseK;
                    cutoff = Scale(height - cutoff, 0, height, minAvg, maxAvg);
                    result.Annotations.Add(new LineAnnotation()
                    {
                        Type = LineAnnotationType.Horizontal,
                        Layer = AnnotationLayer.AboveSeries,
                        Color = OxyColors.Orange,
                        Y = cutoff
                    });
                }

                // The filtered trace is scaled to the averaged pulse's peak before the mV factor.
                // For example, with peaks 0.01 and 0.5 the factor is 0.02, so a filtered value of
                // 0.25 is drawn at 5 mV.
                if (filtered != null && DisplayCTWaveform)
                {
                    var bb1 = filtered.Max(f=> Math.Abs(f));
                    var bb = avg.Max(f => Math.Abs(f));
                    var lineCwt = new LineSeries
                    {
                        StrokeThickness = 2,
                        Color = OxyColors.Red,
                        Decimator = Decimator.Decimate,
                        Title = Tools.Properties.Resources.FilteredPulse
                    };
                    for (var i = 0; i < filtered.Length; i++)
                    {
                        lineCwt.Points.Add(new DataPoint(i*dt, filtered[i]*(bb/bb1)*pulseK));
                    }
                    result.Series.Add(lineCwt);
                }
                else
                {
                    for (var j = 0; j < avg.Length; j++)
                    {
                        lineAvg.Points.Add(new DataPoint(j*dt, avg[j]*pulseK));
                    }

                    result.Series.Add(lineAvg);
                }

                if (twoColor)
                {
                    legend.TextColor = OxyColors.Black;
                }
                else
                {
                    legend.TextColor = OxyColors.White;
                }
            }
            return result;
        }

        /// <summary>
        /// Joints on the tree's main path, each with its joint type and its absolute distance from
        /// the start. Empty when no tree is loaded.
        /// </summary>
        private JalvaRel.Data.RFM.CWTReflectometer.LineElement[] SelectElements()
        {
            if (this._tree == null)
            {
                return new JalvaRel.Data.RFM.CWTReflectometer.LineElement[0];
            }
            return this._tree.GetMainPath().Where(p => p.Type == LocationTreeItemType.Element)
                .Select(i => new CWTReflectometer.LineElement()
                {
                    Type = i.JointType,
                    Meters = this._tree.AbsDistance(i)
                })
                .ToArray();
        }

        /// <summary>
        /// Every assignment, even of the same value, notifies and redraws the end-of-cable and
        /// slider markers.
        /// </summary>
        public double StartOffset
        {
            get
            {
                return _startOffset;
            }
            set
            {
                _startOffset = value;
                OnPropertyChanged(nameof(StartOffset));
                StartOffsetChanged();
            }
        }

        /// <summary>
        /// Replaces the end-of-cable marker at its new position, using the same offset rule as
        /// GetSumPlotModel. It then redraws the slider markers, which also invalidates the plot.
        /// </summary>
        private void StartOffsetChanged()
        {
            try
            {
                if ( this.plot.Model == null)
                {
                    return;
                }
                {
                    foreach (var a in this.plot.Model.Annotations.Where(a => a.Tag is string s && s == ENDOFLINE)
                        .ToArray())
                    {
                        this.plot.Model.Annotations.Remove(a);
                    }
                }

                var first = _delays.OrderBy(d => d.Delay).FirstOrDefault();
                if (first != null)
                {
                    double offset = 0;
                    if (_delays.Count > 0)
                    {
                        if (_delays.Count == 1)
                        {
                            offset = _delays[0].Delay;
                        }
                        else
                        {
                            offset = _delays.Min(d => d.Offset);
                        }
                    }

                    this.plot.Model.Annotations.Add(new LineAnnotation()
                    {
                        Tag = ENDOFLINE,
                        Text = Tools.Properties.Resources.EndOfCable,
                        Type = LineAnnotationType.Vertical,
                        Layer = AnnotationLayer.AboveSeries,
                        Color = OxyColors.Purple,
                        StrokeThickness = 2,
                        X = offset + CWTReflectometer.GetDoubleFlight(_lineLenght, _shortFactor) + _startOffset,
                    });
                }

                this.HandleDefectSliderPositionChanged(this.designer.CurrentSliderPosition);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void designer_LocationSliderValueChanged(object sender, LocationSliderEventArgs e)
        {
            this.HandleDefectSliderPositionChanged(e.Meters);
        }

        /// <summary>
        /// Shows where the reflections of a defect at the slider's position are expected. Each
        /// predicted delay is drawn at delay + reference offset + _startOffset: pink for the pulse
        /// start, orange for the far-end reflection, black and unlabelled otherwise. Earlier slider
        /// markers are removed by tag first, so markers never pile up.
        /// </summary>
        private void HandleDefectSliderPositionChanged(double sliderPosition)
        {
            try
            {
                if (this.plot.Model == null)
                {
                    return;
                }

                var results = CWTReflectometer.GetPossiblePulses(SelectElements(), sliderPosition, this._lineLenght,
                    this._shortFactor, 1, this._sensorPosition);
                var model = this.plot.Model;
                var offset = 0d;
                if (_delays.Count > 0)
                {
                    if (_delays.Count == 1)
                    {
                        offset = _delays[0].Delay;
                    }
                    else
                    {
                        offset = _delays.Min(d => d.Offset);
                    }
                }

                offset += _startOffset;
                if (model != null)
                {
                    {
                        foreach (var a in model.Annotations.Where(a => a.Tag is string s && s == MANUALLINETAG)
                            .ToArray())
                        {
                            model.Annotations.Remove(a);
                        }
                    }

                    foreach (var r in results)
                    {
                        var x = r.Delay + offset;
                        var color = OxyColors.Black;
                        string text = null;
                        switch (r.Type)
                        {
                            case RfmModelResultType.StartOfPulse:
                                {
                                    color = OxyColors.Pink;
                                    text = Tools.Properties.Resources.StartOfPulse;
                                    break;
                                }
                            case RfmModelResultType.ReflectOnPoints:
                                {
                                    color = OxyColors.Orange;
                                    text = Tools.Properties.Resources.ReflectionFromFarEnd;
                                    break;
                                }
                        }

                        var a = GetAnnotation(x, color, 2, false, text);
                        a.Tag = MANUALLINETAG;
                        model.Annotations.Add(a);
                    }

                    // false redraws the plot without reloading the series data.
                    model.InvalidatePlot(false);
                }
            }
            catch
            {
                // ignored
            }
        }

        #endregion

        private void designerBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                this.designer.Redraw();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Responds to tree edits made in the designer by the user. The length becomes the tree's
        /// maximum distance, assigned to the field so that nothing is rescaled, and then the
        /// calculation and save run. It is skipped while this control changes the tree itself.
        /// </summary>
        private void designer_DataRefreshNeeded(object sender, EventArgs e)
        {
            if (this._canHandleDistanceChange)
            {
                this._lineLenght = designer.Tree.MaxDistance();
                OnPropertyChanged(nameof(this.LineLenght));
                this.StartCalculation();
                this.SaveDatabase(this.designer.Tree);
            }
        }

        /// <summary>
        /// A double-click opens the element dialog. The sensors offered are the designer's sensors
        /// not already used in the tree, plus the element's own sensor. On confirmation the element
        /// is removed, moved or inserted, with at most one sensor, and then the tree is relinked,
        /// redrawn, saved, its length taken over, and the calculation run.
        /// </summary>
        private void designer_ElementAction(object sender, ElementActionEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1)
                {
                    var settings = new ElementAddSettings();
                    if (designer.SensorNames != null)
                    {
                        var existing =
                            this.designer.Tree.Items.SelectMany(i => i.AllItems()).SelectMany(i => i.Settings.Sensors)
                                .ToArray();
                        settings.Sensors = designer.SensorNames.Where(n =>
                            !existing.Any(s => s.Key == n.Key && s.Channel == n.Channel));
                    }
                    if (e.Tag.IsElement)
                    {
                        settings.Title = e.Tag.Current.Settings.Title;
                        settings.Exit = e.Tag.Current.Items.Count > 1;
                        if (e.Tag.Current.Settings.Sensors.Count > 0)
                        {
                            settings.Sensor = true;
                            settings.SelectedSensor = designer.SensorNames.FirstOrDefault(s =>
                                s.Channel == e.Tag.Current.Settings.Sensors[0].Channel &&
                                s.Key == e.Tag.Current.Settings.Sensors[0].Key);
                            if (settings.SelectedSensor != null && settings.Sensors != null)
                            {
                                settings.Sensors = settings.Sensors.Concat(new[] {settings.SelectedSensor});
                            }
                        }

                        settings.Distance = e.Tag.Current.Distance;
                        settings.JointType = e.Tag.Current.JointType;
                    }
                    else
                    {
                        settings.Distance = Math.Round(e.Distance,1);
                    }

                    if (settings.Sensors != null && settings.SelectedSensor == null)
                    {
                        settings.SelectedSensor = settings.Sensors.FirstOrDefault();
                    }

                    // The last argument tells the dialog whether the element is the Start or End
                    // item.
                    var wnd = new GISLocationWindowAdd(settings, false,
                        e.Tag.IsElement && (e.Tag.Current.Type == LocationTreeItemType.Start || e.Tag.Current.Type==LocationTreeItemType.End))
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (wnd.ShowDialog() == true)
                    {
                        this._canHandleDistanceChange = false;
                        if (e.Tag.IsElement && settings.Remove)
                        {
                            e.Tag.Current.Remove();
                        }
                        else
                        {
                            var current = e.Tag.Current;
                            if (e.Tag.IsElement)
                            {
                                // Moving an element changes its gap to the parent, so its first
                                // child's gap changes by the opposite amount to keep the child in
                                // place. For example, 300 → 350 with child gap 200 gives child gap
                                // 150, and the child stays at 500.
                                var dif = settings.Distance - current.Distance;
                                if (dif != 0)
                                {
                                    var first = current.Items.FirstOrDefault();
                                    if (first != null)
                                    {
                                        first.Distance -= dif;
                                    }
                                }

                                current.Distance = settings.Distance;
                            }
                            else
                                current = e.Tag.Current.Insert(settings.Exit ? null : e.Tag.Next,
                                    settings.Distance);

                            current.Settings.Title = settings.Title;
                            current.Settings.Sensors.Clear();
                            current.JointType = settings.JointType;
                            if (settings.Sensor && settings.SelectedSensor != null)
                            {
                                current.Settings.Sensors.Add(new SensorDefinition()
                                {
                                    Channel = settings.SelectedSensor.Channel,
                                    Key = settings.SelectedSensor.Key,
                                });
                            }
                        }

                        this._tree.SetParentsDown();
                        designer.Draw(designer.Tree);
                        this.SaveDatabase(this.designer.Tree);
                        _lineLenght = designer.Tree.MaxDistance();
                        OnPropertyChanged(nameof(LineLenght));
                        StartCalculation();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                this._canHandleDistanceChange = true;
            }
        }

        /// <summary>
        /// Clicking the located result moves the designer slider back to that distance, using the
        /// metres stored in Tag by SyncAutoAnalysis.
        /// </summary>
        private void resultBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.resultBox.Tag != null && this.resultBox.Tag is double)
                {
                    this.designer.SetSliderPosition((double) this.resultBox.Tag, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void designerRoot_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            this.designer.HandleMouseMove(e);
        }

        /// <summary>
        /// Sends length, factor and the absolute joint positions of the main path for this device
        /// and channel. It needs the tools to be enabled, a DeviceId and a selected channel.
        /// ErrorHandler runs on the UI thread: a null error shows "Done", anything else shows the
        /// error message.
        /// </summary>
        private void saveCableSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CableStructureTools.IsEnabled)
                {
                    if (this.DeviceId != null && this._selectedChannel != null)
                    {
                        CableStructureTools.Save(new CableStructureToolsContext()
                        {
                            Len = this._lineLenght,
                            Vop = this.ShortFactor,
                            Joints = _tree.GetMainPath().Where(p => p.Type == LocationTreeItemType.Element)
                                .Select(i => this._tree.AbsDistance(i))
                                .ToArray(),
                            Channel = this._selectedChannel.Number,
                            DeviceId = (long) this.DeviceId,
                            ErrorHandler = exc => this.Dispatcher.Invoke(new Action<Exception>(error =>
                            {
                                if (error != null)
                                {
                                    MessageBox.Show(error.Message, Window.GetWindow(this)
                                        .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                                }
                                else
                                {
                                    MessageBox.Show(Tools.Properties.Resources.Done, Window.GetWindow(this)
                                        .Title, MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                            }), exc)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)
                    .Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
