/*
 * Shows one high-frequency channel's pulse record, searches it for pulses with a wavelet
 * processor, and estimates where along a cable the pulses come from, using a location tree drawn
 * in a designer. Setting AllData fills the channel list. Choosing a channel loads cable length,
 * VOP and the tree, and fills the pulse list. Choosing a pulse starts CalculateAsync on a worker
 * thread, which builds the plot, stores _delays and runs AutoAnalysis; the results return to the
 * UI thread through the Dispatcher. Slider moves, StartOffset and cable-parameter edits then
 * redraw markers, rescale the tree and save it back to the location database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using System.Xml.XPath;
using JalvaRel.Data;
using CableTemperatureSettings = JalvaRel.Server.DB.CableTemperatureSettings;
using JalvaRel.Data.PdDisplay;
using JalvaRel.Data.RFM;
using JalvaRel.Location;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib.Wavelet.Utils;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Логика взаимодействия для CableControlRfm.xaml
    /// </summary>
    public partial class CableControlRfm : UserControl, ICableControl, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Set when HandleDataChanged rebuilds the list while visible. The AllData setter clears it
        /// after its own rebuild attempt, so the next IsVisibleChanged rebuilds again.
        /// </summary>
        private bool _isRedrawed;
        /// <summary>
        /// Keyed by the channel's Number. A missing key falls back to the resource word for channel
        /// plus Number + 1.
        /// </summary>
        private Dictionary<int, string> _channelNames = new Dictionary<int, string>();
        /// <summary>
        /// The VOP starts from the stored setting. Line settings for the channel, or a database
        /// tree entry with a non-NaN VOP, replace it.
        /// </summary>
        private double _shortFactor = Settings.Default.CableFactor;
        private double _lineLenght = Settings.Default.CableLenght;
        /// <summary>
        /// -1 means no channel has been chosen yet. SaveDatabase writes nothing until this is 0 or
        /// more.
        /// </summary>
        private int _lastSelectedChannel = -1;
        /// <summary>
        /// Pulses found by the last calculation, with Delay relative to the main cluster and Offset
        /// holding that cluster's absolute delay. AutoAnalysis, StartOffsetChanged and the slider
        /// handler read them.
        /// </summary>
        private List<CalculatedPulseDelay> _delays = new List<CalculatedPulseDelay>();
        /// <summary>
        /// Cleared while the code itself changes tree distances, so designer_DataRefreshNeeded does
        /// not read the length back, recalculate and save in the middle of that change.
        /// </summary>
        private bool _canHandleDistanceChange = true;
        private LocationTree _tree;
        private LocationTreeWrappeerCollection _database;
        /// <summary>
        /// Root the cached _database was loaded from. When LocationShematicDatabase.Root no longer
        /// matches, the cache is loaded again.
        /// </summary>
        private string _databasePath;
        /// <summary>
        /// Captured on the UI thread in the constructor, so HandleDataChanged and the worker-thread
        /// plot builder can apply the same culture.
        /// </summary>
        private readonly System.Globalization.CultureInfo _culture;
        private IPdDevice<IComplexPulse> _allData;
        private PdChannel<IComplexPulse> _selectedChannel;
        /// <summary>
        /// 33554432 is 32 MiB. It is passed as the second argument to FullParallel.Single for the
        /// wavelet processing.
        /// </summary>
        private const int MAXSTACKSIZE = 33554432;
        /// <summary>
        /// Created on the first plot build with 512 Jet colors and reused for later plots.
        /// </summary>
        private OxyPalette _palette;
        /// <summary>
        /// Tag on the slider-driven pulse markers, so each slider move can remove the old set
        /// before adding new ones.
        /// </summary>
        private const string MANUALLINETAG = "DEFECT";
        /// <summary>
        /// Tag on the end-of-cable marker, so StartOffsetChanged can find it and replace it.
        /// </summary>
        private const string ENDOFLINE = "ENDOFLINE";
        /// <summary>
        /// Extra time shift added to the end-of-cable and slider markers. SyncAutoAnalysis resets
        /// it to 0 after every analysis.
        /// </summary>
        private double _startOffset;

        public CableControlRfm()
        {
            this.InitializeComponent();
            // The culture is read here, on the creating thread, before any worker thread needs it.
            this._culture = Thread.CurrentThread.CurrentUICulture;
            // Bindings in the sidebar resolve against this control's properties, such as
            // ShortFactor, LineLenght, SensorPosition and StartOffset.
            this.sidebarRoot.DataContext = this;
            this.plot.SetCustomController();
        }

        public RfmControlType RfmControlType => RfmControlType.CableControlRfm;

        /// <summary>
        /// Saves the tree only when a database is defined, the cache exists, a channel is chosen
        /// and the tree is not null. The tree is stored under the last chosen channel with the
        /// current VOP, then the whole collection is written.
        /// </summary>
        private void SaveDatabase(LocationTree tree)
        {
            if (LocationShematicDatabase.IsDefined && this._database != null && this._lastSelectedChannel >= 0 && tree != null)
            {
                this._database.SetTree(tree, this._shortFactor, (uint)this._lastSelectedChannel);
                LocationShematicDatabase.Save(this._database);
            }
        }

        /// <summary>
        /// Picks a tree in this order: the database entry for the channel, a chain built from the
        /// line-settings joints, then a default tree. Any exception gives null.
        /// </summary>
        private LocationTree LoadLocationTree(uint channel)
        {
            try
            {
                LocationTree result = null;
                //считать схему из файла
                if (LocationShematicDatabase.IsDefined)
                {
                    // The cache is reloaded when it is missing or the database root has moved.
                    if ((this._database == null) || (this._databasePath != LocationShematicDatabase.Root))
                    {
                        this._database = LocationShematicDatabase.Load();
                        // If Load returns null, an empty collection is used and _databasePath is
                        // left unchanged, so the next call tries to load again.
                        if (this._database == null)
                        {
                            this._database = new LocationTreeWrappeerCollection();
                        }
                        else
                            this._databasePath = LocationShematicDatabase.Root;
                    }

                    LocationTreeWrappeer wrap = null;
                    if (this._database != null)
                    {
                        wrap = this._database.GetWrapper(channel);
                        if (wrap != null)
                            result = wrap.Tree;
                    }

                    // A stored tree also sets the VOP, unless it is NaN, and sets the length to
                    // the tree's MaxDistance. Both changes are raised so the sidebar updates.
                    if (wrap != null && result != null)
                    {
                        if (!double.IsNaN(wrap.VOP))
                        {
                            this._shortFactor = wrap.VOP;
                            OnPropertyChanged("ShortFactor");
                        }
                        this._lineLenght = result.MaxDistance();
                        OnPropertyChanged("LineLenght");
                    }
                }

                if (result == null)
                {
                    // The fallback uses one enabled sensor, keyed "SENSOR", on this channel. Only
                    // the root item of a built chain gets a sensor.
                    var sensors = new List<SensorDefinition>
                    {
                        new SensorDefinition
                        {
                            Channel = channel,
                            IsEnabled = true,
                            Key = "SENSOR"
                        }
                    };
                    // Joints from line settings are used only when some segment lies on this
                    // channel. Otherwise a default tree of the current length is made and put in
                    // the cache; it reaches disk only through SaveDatabase.
                    if (this._lineSettings != null && this._lineSettings.Any(l => l.Segments.Any(s => s.Channel == channel)))
                    {
                        result = GetTree(sensors, this._lineLenght, channel);
                    }
                    else
                    {
                        result = LocationTree.Default(sensors, this._lineLenght);
                        if (this._database != null)
                        {
                            this._database.SetTree(result, this._shortFactor, channel);

                        }
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a single chain: an And root, one Element per joint in rising distance order (each
        /// the child of the one before), then an End item. Every item's Distance is the gap from
        /// the previous item, not an absolute position.
        /// </summary>
        public LocationTree GetTree(IList<SensorDefinition> sensors, double distance, uint channel)
        {
            var result = new LocationTree();
            var current = new LocationTreeItem
            {
                Type = LocationTreeItemType.And
            };
            if ((sensors != null) && (sensors.Count > 0))
            {
                current.Settings.Sensors.Add(sensors[0]);
            }
            result.Items.Add(current);

            double measureDist = 0;

            // Takes the segments on this channel from every line, across all devices.
            var segs = this._lineSettings.SelectMany(s => s.Segments.Where(i => i.Channel == channel)).OrderBy(i => Math.Min(i.From, i.To)).ToArray();

            var inMainPath = true;

            // The check runs only when this device and at least one other device both own segments
            // here. If this device's farthest segment end lies beyond every other device's, the
            // path is measured from the far end.
            if (this.DeviceId.HasValue && segs.Any(i => i.DeviceId == this.DeviceId.Value) && segs.Any(i => i.DeviceId != this.DeviceId.Value))
            {
                inMainPath = !(segs.Where(i => i.DeviceId == this.DeviceId.Value).Max(i => Math.Max(i.From, i.To)) > segs.Where(i => i.DeviceId != this.DeviceId.Value).Max(i => Math.Max(i.From, i.To)));
            }

            var items = new List<KeyValuePair<JalvaRel.CommonObjects.DistJoint, double>>();
            if (inMainPath)
            {
                items.AddRange(segs.SelectMany(i => i.Joints).Select(j => new KeyValuePair<JalvaRel.CommonObjects.DistJoint, double>(j, j.Distance)));
            }
            else
            {
                // Mirrored positions measure from the other end. With distance 1000, joints at 200
                // and 700 become 800 and 300.
                items.AddRange(segs.SelectMany(i => i.Joints).Select(j => new KeyValuePair<JalvaRel.CommonObjects.DistJoint, double>(j, distance - j.Distance)));
            }

            // Sorting by the final position gives increasing steps. In the mirrored example, the
            // elements get 300 and 500, and the End item gets 1000 - 800 = 200.
            foreach (var item in items.OrderBy(d => d.Value))
            {
                var element = new LocationTreeItem();
                // Horizontal joints become tees, manual joints stay manual, and every other joint
                // type becomes None.
                switch (item.Key.Type)
                {
                    case JalvaRel.CommonObjects.JointType.Horizontal:
                        element.JointType = LocationTreeItemJointType.Tee;
                        break;
                    case JalvaRel.CommonObjects.JointType.ManualJoint:
                        element.JointType = LocationTreeItemJointType.Manual;
                        break;
                    default:
                        element.JointType = LocationTreeItemJointType.None;
                        break;
                }

                element.Distance = item.Value - measureDist;
                measureDist = item.Value;
                element.Type = LocationTreeItemType.Element;
                //align sensors, last is sensor #2

                if ((sensors != null) && (sensors.Count > 1))
                {
                    element.Settings.Sensors.Add(sensors[1]);
                }

                current.Items.Add(element);

                // The next element is attached under this one, so the tree has no branches.
                current = element;
            }

            var end = new LocationTreeItem { Type = LocationTreeItemType.End };
            end.Distance = distance - measureDist;
            if ((sensors != null) && (sensors.Count > 1))
            {
                end.Settings.Sensors.Add(sensors[1]);
            }

            current.Items.Add(end);

            result.SetParentsDown();

            return result;
        }

        /// <summary>
        /// Assigning the same reference again does nothing. A new device rebuilds the channel list,
        /// or defers that until the control is visible.
        /// </summary>
        public IPdDevice<IComplexPulse> AllData
        {
            get
            {
                return this._allData;
            }
            set
            {
                if (this._allData == value)
                {
                    return;
                }
                this._allData = value;
                this.HandleDataChanged();
                this._isRedrawed = false;
            }
        }

        /// <summary>
        /// HandleDataChanged returns early while hidden, so a list that was never built is built
        /// when visibility changes.
        /// </summary>
        private void CableControlRfm_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (!this._isRedrawed)
            {
                this.HandleDataChanged();
            }
        }

        /// <summary>
        /// Lists enabled HF channels that have a reflectogram. It tries to reselect the channel
        /// chosen before; otherwise it selects the first. Setting the selection raises
        /// channelCombo_SelectionChanged, which drives the rest of the update.
        /// </summary>
        private void HandleDataChanged()
        {
            // The same culture is applied each time, so captions and number formats match the UI
            // culture captured at construction.
            Thread.CurrentThread.CurrentCulture = this._culture;
            Thread.CurrentThread.CurrentUICulture = this._culture;
            if (this._allData == null || !this.IsVisible)
            {
                return;
            }
            this._isRedrawed = true;
            // Old pulses are dropped, so slider markers do not use delays from a previous device.
            this._delays = new List<CalculatedPulseDelay>();
            List<NameAndIndex> combo = new List<NameAndIndex>();
            foreach (var item in this._allData.Where(c => c.IsEnabled && c.IsHF && c.Reflectogram != null))
            {
                string caption;
                if (!this._channelNames.TryGetValue(item.Number, out caption))
                {
                    caption = string.Format("{0} {1}", Tools.Properties.Resources.Channel, item.Number + 1);
                }
                combo.Add(new NameAndIndex { Name = caption, Number = item.Number });
            }
            // With no qualifying channel, the combo keeps its previous items and selection.
            if (combo.Count > 0)
            {
                this.channelCombo.ItemsSource = combo;
                NameAndIndex itm = combo.FirstOrDefault(n => n.Number == this._lastSelectedChannel);
                if (itm == null)
                {
                    this.channelCombo.SelectedIndex = 0;
                }
                else
                    this.channelCombo.SelectedItem = itm;
            }
        }

        /// <summary>
        /// Returns the stored name if there is one. Otherwise channel 0 is shown as channel 1, so
        /// numbering starts at 1 for display.
        /// </summary>
        public string GetChannelName(int channel)
        {
            if (this._channelNames != null && this._channelNames.ContainsKey(channel))
            {
                return this._channelNames[channel];
            }
            else
                return string.Format("{0} {1}", Tools.Properties.Resources.Channel, channel + 1);
        }

        public Dictionary<int, string> ChannelNames
        {
            get
            {
                return this._channelNames;
            }
            set
            {
                this._channelNames = value;
            }
        }

        public bool IsAmplitudeInNc
        {
            get;
            set;
        }

        public Int64? DeviceId
        {
            get;
            set;
        }

        private List<JalvaRel.CommonObjects.DistObject> _lineSettings;
        public List<JalvaRel.CommonObjects.DistObject> LineSettings
        {
            get
            {
                return this._lineSettings;
            }
            set
            {
                this._lineSettings = value;
            }
        }

        public double MaxAmp
        {
            get;
            set;
        }

        public double MinAmp
        {
            get;
            set;
        }

        public LineSettingsSummary SettingsSummary
        {
            get;
            set;
        }
        private double _sensorPosition;
        /// <summary>
        /// Stores the value in settings only when it differs from the stored one, but always raises
        /// the change. It does not start a recalculation; the next analysis or slider move uses the
        /// new value.
        /// </summary>
        public double SensorPosition
        {
            get
            {
                return this._sensorPosition;
            }
            set
            {
                this._sensorPosition = value;
                if (Settings.Default.SensorPosition != value)
                {
                    Settings.Default.SensorPosition = value;
                    Settings.Default.Save();
                }
                OnPropertyChanged("SensorPosition");
            }
        }

        /// <summary>
        /// Accepts values from 1 to 5 inclusive. A value such as 0.8 is dropped, but the change is
        /// still raised so a bound editor returns to the kept value.
        /// </summary>
        public double ShortFactor
        {
            get { return this._shortFactor; }
            set
            {
                if (value < 1 || value > 5)
                {
                    OnPropertyChanged("ShortFactor");
                    return;
                }
                // A valid value is saved to settings, then CableParametersChanged recalculates and
                // saves the tree.
                this._shortFactor = value;
                Settings.Default.CableFactor = value;
                Settings.Default.Save();
                OnPropertyChanged("ShortFactor");
                this.CableParametersChanged();
            }
        }

        /// <summary>
        /// No range check is made here. The value is saved to settings, and the tree is rescaled to
        /// the new length.
        /// </summary>
        public double LineLenght
        {
            get { return this._lineLenght; }
            set
            {
                this._lineLenght = value;
                Settings.Default.CableLenght = value;
                Settings.Default.Save();
                OnPropertyChanged("LineLenght");
                this.CableParametersChanged();
            }
        }

        /// <summary>
        /// Scales every tree distance by new length / old length. With an old MaxDistance of 500
        /// and a new length of 1000, d = 0.5, so a step of 100 becomes 200. After a VOP-only change
        /// d is 1, so distances stay the same but the analysis still reruns and the tree is saved.
        /// </summary>
        private void CableParametersChanged()
        {
            try
            {
                // The guard is cleared first and restored in finally, so designer events raised by
                // Redraw are ignored and the flag can never stay cleared.
                this._canHandleDistanceChange = false;
                double oldDist = this._tree.MaxDistance();
                // A zero-length tree cannot be scaled, because the ratio would divide by zero.
                if (oldDist == 0)
                {
                    return;
                }
                double d = oldDist / this._lineLenght;
                // Top-level items and all their descendants are joined, and Distinct makes sure
                // each item is scaled only once.
                foreach (var item in this._tree.Items.Concat(this._tree.Items.SelectMany(i => i.AllItems())).Distinct())
                {
                    item.Distance = item.Distance / d;
                }
                this.designer.Redraw();
                this.StartCalculation();
                SaveDatabase(this.designer.Tree);
            }
            catch
            {

            }
            finally
            {
                this._canHandleDistanceChange = true;
            }
        }

        /// <summary>
        /// Only drops the tree and database references. It detaches no handlers and stops no
        /// running calculation.
        /// </summary>
        public void Dispose()
        {
            this._tree = null;
            this._database = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }



        /// <summary>
        /// Parses the segment's XML settings once and keeps the result in segment.Tag for later
        /// calls. Empty settings, or a failed parse, give fresh default settings, which are not
        /// cached, so a bad string is parsed again on every call.
        /// </summary>
        public static CableTemperatureSettings GetLineSettings(JalvaRel.CommonObjects.DistSegment segment)
        {
            try
            {
                var result = segment.Tag as CableTemperatureSettings;
                if (result != null)
                {
                    return result;
                }
                if (!String.IsNullOrEmpty(segment.Settings))
                {
                    result = CableTemperatureSettings.FromXml(segment.Settings);

                    segment.Tag = result;
                }

                return result ?? new CableTemperatureSettings();
            }
            catch
            {
                return new CableTemperatureSettings();
            }
        }

        /// <summary>
        /// Turns the way a pulse was captured into the caption text used in the pulse list. Types
        /// not listed here get the manual-capture text.
        /// </summary>
        private string GetReason(RfmDataItem.RfmType type)
        {
            switch (type)
            {
                case RfmDataItem.RfmType.Amplitude:
                    return Tools.Properties.Resources.RFM_REASON_AMP;
                case RfmDataItem.RfmType.Expert:
                    return Tools.Properties.Resources.RFM_REASON_EXPERT;
                case RfmDataItem.RfmType.CalibrationPulse:
                    return Tools.Properties.Resources.RFM_REASON_CALIBRATION;
                case RfmDataItem.RfmType.PhaseJump:
                    return Tools.Properties.Resources.RFM_REASON_JUMP;
                case RfmDataItem.RfmType.ManualSelection:
                    return Tools.Properties.Resources.RFM_REASON_SELECTION;
                default:
                    return Tools.Properties.Resources.RFM_REASON_MANUAL;
            }
        }

        /// <summary>
        /// Runs whenever the chosen channel changes, including when HandleDataChanged sets the
        /// selection. Any exception is shown in a message box titled with the owning window's
        /// title.
        /// </summary>
        private void channelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var item = this.channelCombo.SelectedItem;
                var name = item as NameAndIndex;

                if (name != null)
                {
                    this._lastSelectedChannel = name.Number;
                    //update vop and lenght
                    if (this._lineSettings != null)
                    {
                        // The first line with a segment on this channel sets the VOP to the
                        // average of its segment VOPs, and sets the length to the sum of its
                        // segment lengths. For segments 0–300 and 750–300, the length is 300 + 450
                        // = 750.
                        var line = this._lineSettings.FirstOrDefault(l => l.Segments.Any(s => s.Channel == name.Number));
                        if (line != null)
                        {
                            this._shortFactor = line.Segments.Average(s => CableControlRfm.GetLineSettings(s).Vop);
                            OnPropertyChanged("ShortFactor");
                            this._lineLenght = line.Segments.Select(s => Math.Abs(s.From - s.To)).Sum();
                            OnPropertyChanged("LineLenght");
                        }
                    }

                    // A channel chosen from the combo may be missing from the current data. In
                    // that case nothing below runs.
                    this._selectedChannel = this._allData.FirstOrDefault(c => c.Number == name.Number);

                    if (this._selectedChannel != null)
                    {
                        //update polar combo
                        var polar = new List<KeyValuePair<RfmDataItem, string>>();
                        for (int i = 0; i < this._selectedChannel.Reflectogram.Items.Count; i++)
                        {
                            var pulse = this._selectedChannel.Reflectogram.Items[i];
                            // Each caption gives the 1-based pulse index, the capture reason and
                            // the polarity, for example the third pulse as number 3.
                            var caption = string.Format("{0} {1}. {2}. {3}: {4}", Tools.Properties.Resources.Rfm, i + 1, GetReason(pulse.Type),
                                Tools.Properties.Resources.Polarity, PolarityName(pulse.Polarity));
                            polar.Add(new KeyValuePair<RfmDataItem, string>(pulse, caption));

                        }

                        this.polarBox.ItemsSource = polar;
                        // Going through -1 makes sure index 0 raises SelectionChanged, even when 0
                        // was already selected. That selection change starts a calculation for the
                        // first pulse.
                        this.polarBox.SelectedIndex = -1;
                        this.polarBox.SelectedIndex = 0;

                        if (this._channelNames != null)
                        {
                            // The designer gets a single sensor entry for this channel, with key
                            // "SENSOR". This matches the sensor key LoadLocationTree uses.
                            designer.SensorNames = new SensorId[] { new SensorId { Channel = (uint)_selectedChannel.Number, Key = "SENSOR", Name = GetChannelName(_selectedChannel.Number) } };
                        }
                        // Loading the tree may replace the VOP and length that were just taken
                        // from the line settings with values from the database.
                        this._tree = LoadLocationTree((uint)this._selectedChannel.Number);
                        this.designer.Draw(_tree);

                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gives the display text for a polarity. Values not listed here show their enum name.
        /// </summary>
        private static string PolarityName(RfmDataItem.RfmPolarity value)
            {
            switch (value)
            {
                case RfmDataItem.RfmPolarity.Negative:
                    return Tools.Properties.Resources.PolarityNeg;
                case RfmDataItem.RfmPolarity.Diff:
                    return Tools.Properties.Resources.PolarityDiff;
                case RfmDataItem.RfmPolarity.Positive:
                    return Tools.Properties.Resources.PolarityPos;
                default:
                    return value.ToString();
            }
            }

        private void polarBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.StartCalculation();
        }

        /// <summary>
        /// Does nothing while no pulse is selected. Otherwise it hides the old result and disables
        /// the control; the control is enabled again only in CalculateAsync's finally, through the
        /// Dispatcher.
        /// </summary>
        private void StartCalculation()
        {
            if (this.polarBox.SelectedItem == null)
            {
                return;
            }
            this.resultBox.Visibility = Visibility.Collapsed;
            this.IsEnabled = false;
            // The selected KeyValuePair is passed as the task state, boxed, so the worker uses the
            // pulse that was selected when the task started.
            Task.Factory.StartNew(this.CalculateAsync, this.polarBox.SelectedItem);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It finds pulses, stores their delays, builds the plot and
        /// runs the automatic location, and only touches controls through Dispatcher.BeginInvoke.
        /// </summary>
        private void CalculateAsync(object state)
        {
            try
            {
                if (state == null)
                {
                    return;
                }
                var value = (KeyValuePair<RfmDataItem, string>) state;
                var pulse = value.Key;
                if (pulse == null)
                {
                    return;
                }

                var proc = new CWTSignalProcessor(pulse.Signal, this._selectedChannel.Reflectogram.Dt, true);

                List<PulseSubdvisionResult> pulses = null;
                double[] filtered = null;
                // Process and FindPulses run through FullParallel.Single with the MAXSTACKSIZE
                // value. Both results are captured in locals for the steps below.
                FullParallel.Single(proc, MAXSTACKSIZE, i =>
                {
                    proc.Process();
                    pulses = proc.FindPulses(out filtered, this._selectedChannel.Reflectogram.Dt, this._lineLenght, null, false);
                });

                var delays = new List<CalculatedPulseDelay>();

                double offset = 0;

                foreach (var pulse1 in pulses)
                {
                    // ActualTime is multiplied by the sample interval. For example, ActualTime 100
                    // and 250 with dt 2 give delays 200 and 500.
                    var d = new CalculatedPulseDelay
                    {
                        Amp = pulse1.Magnitude,
                        Delay = pulse1.ActualTime * this._selectedChannel.Reflectogram.Dt,
                    };
                    delays.Add(d);
                    // The offset is the delay of the main-cluster pulse; if several are flagged,
                    // the last one wins. If none is flagged, it stays 0 and the delays keep their
                    // absolute values.
                    if (pulse1.IsMainCluster)
                    {
                        offset = d.Delay;
                    }
                }
                
                // Delays become relative to the main cluster, and Offset keeps the shift. In the
                // example with 250 as main, offset is 500, the delays become -300 and 0, and Delay
                // + Offset gives the absolute time back.
                foreach (var item1 in delays)
                {
                    item1.Delay -= offset;
                    item1.Offset = offset;
                }
                // The whole list is replaced at once, so readers on the UI thread see either the
                // old list or the new one.
                this._delays = delays;

                // The forward transform gives the time-frequency matrix shown as the heat map.
                var proc2iter = proc.Forward();

                var plot = GetSumPlotModel(pulse.Signal, proc2iter.FreqTimeMatrix, delays,
                    this._selectedChannel.Reflectogram.Dt, proc.CutOffMatrix, pulses, filtered);

                // The warning is shown when the double-flight time for the current length and VOP
                // is longer than the recorded signal, which lasts samples × dt. The model is
                // assigned on the UI thread.
                this.Dispatcher.BeginInvoke(new Action<PlotModel, double[]>((m, p) =>
                {
                    var warningDoubleFlightDist = CWTReflectometer.GetDoubleFlight(this._lineLenght, this.ShortFactor);
                    this.warningMessage.Visibility = warningDoubleFlightDist > p.Length * this._selectedChannel.Reflectogram.Dt ? Visibility.Visible : Visibility.Collapsed;
                    this.plot.Model = m;
                }), plot, pulse.Signal);

                // AutoAnalysis runs on this same worker thread after the plot has been queued, and
                // it reads the _delays stored above.
                this.AutoAnalysis(pulse);
            }
            catch (Exception exc)
            {
                this.Dispatcher.BeginInvoke(new Action<Exception>(e =>
                                                 {
                                                     MessageBox.Show(e.Message, Window.GetWindow(this).Title,
                                                                                 MessageBoxButton.OK, MessageBoxImage.Error);
                                                 }), exc);
            }
            finally
            {
                // Runs after success, failure, or an early return for a null state or pulse, so
                // the control always becomes usable again.
                this.Dispatcher.BeginInvoke(new Action(() => { this.IsEnabled = true; }));
            }
        }

        /// <summary>
        /// Estimates the source position in meters along the main path. Any failure leaves NaN, and
        /// the finally block always posts the result to the UI, so the result box reappears.
        /// </summary>
        private void AutoAnalysis(RfmDataItem pulse)
        {
            var resultM = double.NaN;
            double maxPointValue = double.MinValue;
            try
            {
                var elements = this.SelectElements();
                var delaysClone = new List<CalculatedPulseDelay>();
                // GetPulseLocation gets clones of the delays rather than the shared _delays items.
                foreach (var d in this._delays) //clone
                {
                    var clone = d.Clone();
                    delaysClone.Add(clone);
                }

                // The pulse frequency in MHz is worked out from the signal and the owner's sample
                // interval, and passed to the location estimate.
                var coherence = PulseFrequencyCalculator.GetFrequencyMhz(pulse.Signal, pulse.Owner.Dt, true);

                resultM = CWTReflectometer.GetPulseLocation(elements, delaysClone, this._lineLenght, this._shortFactor, this._sensorPosition, coherence, out maxPointValue, false);
            }
            catch
            {

            }
            finally
            {
                this.Dispatcher.BeginInvoke(new Action<double, double>(this.SyncAutoAnalysis), resultM, maxPointValue);
            }
        }

        /// <summary>
        /// Shows the automatic location result. A NaN result is shown in gray, and Tag is left null
        /// so clicking the box does nothing.
        /// </summary>
        private void SyncAutoAnalysis(double meters, double maxValid)
        {
            try
            {
                // The field is set directly rather than through StartOffset, so the end-of-cable
                // marker is not moved again. Only the bound editor is told that the value is back
                // to 0.
                this._startOffset = 0.0;
                OnPropertyChanged("StartOffset");
                if (double.IsNaN(meters))
                {
                    this.resultBox.Text = Tools.Properties.Resources.AutoLocationNoResult;
                    this.resultBox.Foreground = Brushes.Gray;
                    this.resultBox.Tag = null;
                }
                else
                {
                    this.resultBox.Tag = meters;
                    // The value is rounded to one decimal, so 123.46 shows as 123.5m. A "<="
                    // prefix is added when meters is below maxValid.
                    this.resultBox.Text = string.Format("{0}: {1}{2}m", Tools.Properties.Resources.LocationResults,
                                                        meters < maxValid ? "<=" : string.Empty,
                                                        Math.Round(meters, 1));
                    this.resultBox.Foreground = Brushes.Red;
                    // The slider is moved to the result, and the value is kept in Tag so a click
                    // on the box can move the slider again.
                    this.designer.SetSliderPosition(meters, false);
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
        /// Finds peaks in the weight line with a window of 20. It picks the peak with the greatest
        /// power within ±5 X of it, exclusive, and replaces meters with the weighted average X
        /// around that peak. If no peak is found, meters is left unchanged; the peaks are returned
        /// either way.
        /// </summary>
        private static System.Collections.Generic.List<P2D> GetMetersByLine(ref double meters, System.Collections.Generic.List<P2D> weighLine)
        {
            var peaks = FindPeaks(weighLine, 20);
            if (peaks.Count > 0)
            {
                var best = peaks.Select(p => new { X = p.X, Pow = Power(from l in weighLine where l.X > p.X - 5 && l.X < p.X + 5 select l) }).OrderByDescending(i => i.Pow).
                    FirstOrDefault();
                if (best != null)
                {
                    meters = CWTReflectometer.GetWeightLineXAvg(weighLine, best.X, 5);
                }
            }
            return peaks;
        }

        /// <summary>
        /// Sums Y × Value over the points given. An empty set gives 0.
        /// </summary>
        private static double Power(IEnumerable<P2D> points)
        {
            double res = 0;
            foreach (var item in points)
            {
                res += item.Y * item.Value;
            }
            return res;
        }

        /// <summary>
        /// Keeps points whose Y equals the largest absolute Y in a window of rangeOfPeaks points.
        /// The window starts rangeMiddle points before the point; near the start of the list it
        /// starts at index 0.
        /// </summary>
        public static List<P2D> FindPeaks(List<P2D> values, int rangeOfPeaks)
        {
            var result = new List<P2D>();

            if (values.Count == 0)
            {
                return result;
            }

            // With rangeOfPeaks 20, rangeMiddle is 10. Point 15 is compared against points 5–24,
            // and point 5 against points 0–19.
            var rangeMiddle = rangeOfPeaks / 2;
            for (var i = 0; i < values.Count; i++)
            {
                var item = values[i];
                // Zero values can never be peaks.
                if (item.Y == 0.0)
                {
                    continue;
                }
                IEnumerable<P2D> items = values;

                if (i > rangeMiddle)
                {
                    items = items.Skip(i - rangeMiddle);
                }

                items = items.Take(rangeOfPeaks);

                if (items.Count() <= 0)
                {
                    continue;
                }

                // we need only local maximums
                if (item.Y != items.Max(j => Math.Abs(j.Y)))
                {
                    continue;
                }

                // at this state we have point when value is maximum
                // need to detect - first we need to check that points with peaks was
                // not added more than once
                if ((result.Count > 0) && (item.Y == result[result.Count - 1].Y) && (Math.Abs(item.X - result[result.Count - 1].X) < rangeOfPeaks))
                {
                    continue;
                }
                result.Add(values[i]);
            }

            return result;
        }

        /// <summary>
        /// Maps value linearly from min..max onto minScale..maxScale. For example, Scale(25, 0,
        /// 100, -2, 2) gives -1. If min equals max, the division gives infinity or NaN.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            return minScale + ((value - min) / (max - min)) * (maxScale - minScale);
        }

        /// <summary>
        /// Flips the second dimension and raises each magnitude to the power 0.9, which narrows the
        /// spread of values in the heat map. With 64 columns, column 0 moves to column 63.
        /// </summary>
        private static double[,] Reverse(double[,] data)
        {
            var meters = data.GetLength(0);
            var outerDimmensionSize = data.GetLength(1);
            var result = new double[meters, outerDimmensionSize];
            for (var i = 0; i < meters; i++)
            {
                for (var j = 0; j < outerDimmensionSize; j++)
                {
                    result[i, outerDimmensionSize - 1 - j] = Math.Pow(Math.Abs(data[i, j]), 0.9);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a vertical marker at time x. By default it is drawn under the series; when text
        /// is given, the label is white.
        /// </summary>
        private static LineAnnotation GetAnnotation(double x, OxyColor color, double thickness, bool behind = true, string text = null)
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

            if (!String.IsNullOrEmpty(text))
            {
                result.TextColor = OxyColors.White;
                result.Text = text;
            }

            return result;
        }

        /// <summary>
        /// Builds the plot on the worker thread. It draws the heat map (unless the matrix is
        /// missing or all zero), a red line for each pulse, the end-of-cable marker, and the signal
        /// and filtered curves.
        /// </summary>
        private OxyPlot.PlotModel GetSumPlotModel(double[] avg, double[,] matrix, List<CalculatedPulseDelay> delays, double dt, double cutoff, List<PulseSubdvisionResult> pulses, double[] filtered)
        {
            // These settings affect the current worker thread, so formatting during the build uses
            // the UI culture.
            Thread.CurrentThread.CurrentCulture = this._culture;
            Thread.CurrentThread.CurrentUICulture = this._culture;

            var scale = 1.0;
            var plot = new PlotModel();
            var legend = new OxyPlot.Legends.Legend { LegendPosition = OxyPlot.Legends.LegendPosition.TopRight };
            plot.Legends.Add(legend);

            if (this._palette == null)
            {
                this._palette = OxyPalettes.Jet(512);
            }

            HeatMapSeries matrixSeries = null;
            // An empty or all-zero matrix is skipped. The signal line then turns blue and the
            // legend text black, to suit the plain background.
            var skip = matrix == null || matrix.Cast<double>().All(i => i == 0);
            var width = matrix == null ? 0 : matrix.GetLength(1);
            if (!skip)
            {
                var colorAxis = new LinearColorAxis { Position = AxisPosition.None, Palette = this._palette };
                plot.Axes.Add(colorAxis);

                matrixSeries = new HeatMapSeries { Interpolate = true };
                matrixSeries.Data = Reverse(matrix);
                matrixSeries.CoordinateDefinition = HeatMapCoordinateDefinition.Center;
                matrixSeries.X0 = 0;
                // Heat-map X spans rows × 10. Its Y range is first set to the column count; when a
                // signal exists, it is changed to the signal's range below.
                matrixSeries.X1 = matrix.GetLength(0) * 10;
                matrixSeries.Y0 = 0;
                matrixSeries.Y1 = matrix.GetLength(1);
                plot.Series.Add(matrixSeries);

                plot.PlotAreaBackground = this._palette.Colors[0];
            }

            foreach (var item in delays)
            {
                // Markers are placed at absolute times (Delay + Offset), so they line up with the
                // signal axis.
                plot.Annotations.Add(GetAnnotation(item.Delay + item.Offset, OxyColors.Red, 2, false));
            }

            //end of line
            var end = delays.OrderBy(d => d.Delay).FirstOrDefault();
            if (end != null)
            {
                plot.Annotations.Add(new LineAnnotation
                {
                    Tag = ENDOFLINE,
                    Text = Tools.Properties.Resources.EndOfCable,
                    TextColor = OxyColors.White,
                    Type = LineAnnotationType.Vertical,
                    Layer = AnnotationLayer.AboveSeries,
                    Color = OxyColors.Purple,
                    StrokeThickness = 2,
                    X = end.Delay + end.Offset +
                        CWTReflectometer.GetDoubleFlight(this._lineLenght, this._shortFactor)
                });
            }

            if (avg != null && avg.Length > 0)
            {
                var averaged = new FilteredLine
                {
                    Title = Tools.Properties.Resources.AveragedPulses,
                    Color = OxyColors.White,
                    Decimator = Decimator.Decimate
                };
                if (skip)
                {
                    averaged.Color = OxyColors.DodgerBlue;
                }

                var min = avg.Min() * scale;
                var max = avg.Max() * scale;
                // Setting Y0 and Y1 to the signal's minimum and maximum lays the heat map over the
                // signal's amplitude range.
                if (matrixSeries != null)
                {
                    matrixSeries.Y0 = min;
                    matrixSeries.Y1 = max;
                    // The cutoff is a column index in the matrix as it was before Reverse flipped
                    // it, so width - cutoff finds the same column after the flip. With width 64
                    // and cutoff 16, the line is drawn at 48/64 of the way from min to max.
                    cutoff = Scale(width - cutoff, 0, width, min, max);
                    plot.Annotations.Add(new LineAnnotation
                    {
                        Type = LineAnnotationType.Horizontal,
                        Layer = AnnotationLayer.AboveSeries,
                        Color = OxyColors.Yellow,
                        Y = cutoff
                    });
                }

                for (int i = 0; i < avg.Length; i++)
                {
                    // Sample i is drawn at time i × dt. With scale fixed at 1.0, amplitudes are
                    // unchanged.
                    averaged.Points.Add(new DataPoint(i * dt, avg[i] * scale));
                }
                plot.Series.Add(averaged);

                if (filtered != null)
                {
                    var filteredLine = new LineSeries
                    {
                        Color = OxyColors.Red,
                        Decimator = Decimator.Decimate,
                        Title = Tools.Properties.Resources.FilteredPulse
                    };
                    for (int i = 0; i < filtered.Length; i++)
                    {
                        filteredLine.Points.Add(new DataPoint(i * dt, filtered[i] * scale));
                    }
                    plot.Series.Add(filteredLine);
                }

                if (skip)
                {
                    legend.TextColor = OxyColors.Black;
                }
                else
                {
                    legend.TextColor = OxyColors.White;
                }
            }

            return plot;
        }

        /// <summary>
        /// Setting the offset moves the end-of-cable marker and the slider markers at once.
        /// </summary>
        public double StartOffset
        {
            get { return this._startOffset; }
            set
            {
                this._startOffset = value;
                OnPropertyChanged("StartOffset");
                this.StartOffsetChanged();
            }
        }

        /// <summary>
        /// Replaces the end-of-cable marker with one shifted by _startOffset, then redraws the
        /// slider markers. Those markers also get the new offset and refresh the plot.
        /// </summary>
        private void StartOffsetChanged()
        {
            try
            {
                if (this.plot.Model == null)
                {
                    return;
                }

                // The matching markers are copied with ToArray before removal, because the
                // collection cannot change while it is being enumerated.
                foreach (var item in
                    this.plot.Model.Annotations.Where(a => a.Tag is string && (string)a.Tag == ENDOFLINE).ToArray())
                {
                    this.plot.Model.Annotations.Remove(item);
                }
                var end = this._delays.OrderBy(d => d.Delay).FirstOrDefault();
                if (end != null)
                {
                    this.plot.Model.Annotations.Add(new LineAnnotation
                    {
                        Tag = ENDOFLINE,
                        Text = Tools.Properties.Resources.EndOfCable,
                        TextColor = OxyColors.White,
                        Type = LineAnnotationType.Vertical,
                        Layer = AnnotationLayer.AboveSeries,
                        Color = OxyColors.Purple,
                        StrokeThickness = 2,
                        X = end.Delay + end.Offset +
                            CWTReflectometer.GetDoubleFlight(this._lineLenght, this._shortFactor) + this._startOffset
                    });
                }

                this.HandleDefectSliderPositionChanged(this.designer.CurrentSliderPosition);
            }
            catch (Exception)
            {
            }
        }

        private void designer_LocationSliderValueChanged(object sender, LocationSliderEventArgs e)
        {
            this.HandleDefectSliderPositionChanged(e.Meters);
        }

        /// <summary>
        /// Draws the pulses the model predicts for a defect at sliderPosition meters, using the
        /// current tree, length, VOP and sensor position. The shift is the only pulse's Delay when
        /// there is one pulse, otherwise the smallest Offset, plus _startOffset. Direct pulses are
        /// pink and far-end reflections yellow; other types are white with no label.
        /// </summary>
        private void HandleDefectSliderPositionChanged(double sliderPosition)
        {
            try
            {
                if (this.plot.Model == null)
                {
                    return;
                }

                var res = CWTReflectometer.GetPossiblePulses(this.SelectElements(), sliderPosition, this._lineLenght, this._shortFactor, 1d, this._sensorPosition);
                var plot = this.plot.Model;

                double offset = 0;
                if (this._delays.Count > 0)
                {
                    if (this._delays.Count == 1)
                    {
                        offset = this._delays[0].Delay;
                    }
                    else
                    {
                        offset = this._delays.Min(d => d.Offset);
                    }
                }
                offset += this._startOffset;

                if (plot != null)
                {
                    // The previous set of slider markers is removed first, so each move shows only
                    // the current prediction.
                    foreach (var annotation in plot.Annotations.Where(a => a.Tag is string && (string)a.Tag == MANUALLINETAG).ToArray())
                    {
                        plot.Annotations.Remove(annotation);
                    }

                    foreach (var r in res)
                    {
                        var d = r.Delay + offset;

                        var color = OxyColors.White;
                        string label = null;
                        switch (r.Type)
                        {
                            case RfmModelResultType.Direct:
                                color = OxyColors.Pink;
                                label = Tools.Properties.Resources.StartOfPulse;
                                break;
                            case RfmModelResultType.Reflection:
                                color = OxyColors.Yellow;
                                label = Tools.Properties.Resources.ReflectionFromFarEnd;
                                break;
                        }

                        var item = GetAnnotation(d, color, 2, false, label);
                        item.Tag = MANUALLINETAG; //current is manual
                        plot.Annotations.Add(item);
                    }
                    // InvalidatePlot(false) redraws without updating the series data, which has
                    // not changed.
                    plot.InvalidatePlot(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists the Element items on the tree's main path with their joint type and absolute
        /// distance; And and End items are left out. A null _tree throws here, and every caller
        /// catches the exception.
        /// </summary>
        private CWTReflectometer.LineElement[] SelectElements()
        {
            return this._tree.GetMainPath().Where(p => p.Type == LocationTreeItemType.Element).Select(
                p => new CWTReflectometer.LineElement
                {
                    Type = p.JointType,
                    Meters = this._tree.AbsDistance(p)
                }).ToArray();
        }

        /// <summary>
        /// Failures while redrawing, such as a missing tree, are ignored during resizing.
        /// </summary>
        private void designerBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                this.designer.Redraw();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Handles edits made in the designer. The length follows the tree's MaxDistance, the
        /// analysis reruns and the tree is saved. Changes made by this control's own code are
        /// skipped by the guard.
        /// </summary>
        private void designer_DataRefreshNeeded(object sender, EventArgs e)
        {
            if (this._canHandleDistanceChange)
            {
                this._lineLenght = this.designer.Tree.MaxDistance();
                OnPropertyChanged("LineLenght");
                this.StartCalculation();
                SaveDatabase(this.designer.Tree);
            }
        }

        /// <summary>
        /// Opens the element dialog on a double click only. It then removes an item, changes its
        /// distance or inserts a new one. Afterwards it redraws, saves, resets the length to the
        /// tree's MaxDistance and recalculates.
        /// </summary>
        private void designer_ElementAction(object sender, ElementActionEventArgs e)
        {
            try
            {
                var ea = e;
                if (ea.ClickCount > 1)
                {
                    var ews = new ElementAddSettings();
                    if (this.designer.SensorNames != null)
                    {
                        // Only sensors not yet used anywhere in the tree are offered. When an
                        // element is edited, its own sensor is added back below so it stays
                        // selectable.
                        var existing = this.designer.Tree.Items.SelectMany(i => i.AllItems()).
                            SelectMany(i => i.Settings.Sensors).ToArray();
                        ews.Sensors =
                            this.designer.SensorNames.Where(n => !existing.Any(s => s.Key == n.Key && s.Channel == n.Channel));

                    }
                    if (ea.Tag.IsElement)
                    {
                        ews.Title = ea.Tag.Current.Settings.Title;
                        ews.Exit = ea.Tag.Current.Items.Count > 1;
                        if (ea.Tag.Current.Settings.Sensors.Count > 0)
                        {
                            ews.Sensor = true;
                            ews.SelectedSensor = this.designer.SensorNames.FirstOrDefault(s => s.Channel == ea.Tag.Current.Settings.Sensors[0].Channel && s.Key == ea.Tag.Current.Settings.Sensors[0].Key);
                            if ((ews.SelectedSensor != null) && (ews.Sensors != null))
                            {
                                ews.Sensors = ews.Sensors.Concat(new[] { ews.SelectedSensor });
                            }
                        }
                        ews.Distance = ea.Tag.Current.Distance;
                    }
                    else
                    {
                        // A click on empty track gives a new element's distance, rounded to 0.1 m.
                        ews.Distance = Math.Round(ea.Distance, 1);
                    }

                    if ((ews.Sensors != null) && (ews.SelectedSensor == null))
                    {
                        ews.SelectedSensor = ews.Sensors.FirstOrDefault();
                    }
                    // The last argument is true when the clicked item is the tree's And root or
                    // its End item.
                    var win = new GISLocationWindowAdd(ews, false, ea.Tag.IsElement && (ea.Tag.Current.Type == LocationTreeItemType.And || ea.Tag.Current.Type == LocationTreeItemType.End))
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (win.ShowDialog().GetValueOrDefault())
                    {
                        // The guard is cleared before editing and restored in finally, so designer
                        // events during the edit are ignored.
                        this._canHandleDistanceChange = false;
                        if (ea.Tag.IsElement && ews.Remove)
                        {
                            ea.Tag.Current.Remove();
                        }
                        else
                        {
                            LocationTreeItem item = ea.Tag.Current;
                            if (ea.Tag.IsElement)
                            {
                                //change distance
                                var delta = ews.Distance - item.Distance;
                                // Moving an element by delta shifts its first child back by the
                                // same amount. For example, moving from 100 to 120 turns a child
                                // step of 50 into 30, so the child keeps its absolute position.
                                if (delta != 0)
                                {
                                    var firstChild = item.Items.FirstOrDefault();
                                    if (firstChild != null)
                                    {
                                        firstChild.Distance -= delta;
                                    }
                                }
                                item.Distance = ews.Distance;
                            }
                            else
                            {
                                if (ews.Exit)
                                {
                                    item = ea.Tag.Current.Insert(null, ews.Distance);
                                }
                                else
                                {
                                    item = ea.Tag.Current.Insert(ea.Tag.Next, ews.Distance);
                                }
                            }

                            //settings
                            item.Settings.Title = ews.Title;
                            // The item's sensors are replaced, not added to. At most one sensor is
                            // set, and only when the dialog enabled it and one was chosen.
                            item.Settings.Sensors.Clear();
                            if (ews.Sensor && (ews.SelectedSensor != null))
                            {
                                item.Settings.Sensors.Add(new SensorDefinition { Channel = ews.SelectedSensor.Channel, Key = ews.SelectedSensor.Key });
                            }
                        }

                        this._tree.SetParentsDown();

                        //redraw
                        this.designer.Draw(this.designer.Tree);
                        SaveDatabase(this.designer.Tree);

                        this._lineLenght = this.designer.Tree.MaxDistance();
                        OnPropertyChanged("LineLenght");
                        this.StartCalculation();
                    }
                }

            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this._canHandleDistanceChange = true;
            }
        }

        /// <summary>
        /// Only a successful result stores a double in Tag, so after a NaN result a click does
        /// nothing.
        /// </summary>
        private void resultBox_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var item = this.resultBox.Tag;
                if (item is double)
                {
                    this.designer.SetSliderPosition((double)item, true);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void designerRoot_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.designer.HandleMouseMove(e);
        }

        /// <summary>
        /// Saves the length, VOP, absolute joint distances and channel. This happens only when
        /// CableStructureTools.IsEnabled is true, a device id is set and a channel is chosen.
        /// </summary>
        private void saveCableSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CableStructureTools.IsEnabled)
                {
                    if (this.DeviceId.HasValue && this._selectedChannel != null)
                    {
                        CableStructureTools.Save(new CableStructureToolsContext
                        {
                            Len = this._lineLenght,
                            Vop = this.ShortFactor,
                            Joints = this._tree.GetMainPath().Where(p => p.Type == LocationTreeItemType.Element).Select(i => this._tree.AbsDistance(i)),
                            Channel = this._selectedChannel.Number,
                            DeviceId = this.DeviceId.Value,
                            ErrorHandler = delegate (Exception exc)
                            {
                                // The callback goes through Dispatcher.Invoke, so it can show a
                                // message from any thread. A null argument shows the done message;
                                // a non-null one shows the error text.
                                this.Dispatcher.Invoke(new Action<Exception>(error =>
                                {
                                    if (error != null)
                                    {
                                        MessageBox.Show(error.Message, Window.GetWindow(this).Title,
                                                     MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                    else
                                        MessageBox.Show(Tools.Properties.Resources.Done, Window.GetWindow(this).Title,
                                                    MessageBoxButton.OK, MessageBoxImage.Information);
                                }), exc);
                            }
                        });
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
