/*
 * A WPF user control that shows live or played-back monitoring data for a main channel and an
 * optional additional channel. The host calls Animate with each frame on the UI thread. Animate
 * stores the enabled channels in the shared MonitorDataBuffer, redraws the trend and the two 3D
 * views, and starts background work: trimming the buffer, Q02 values, the 50/100 matrix processing
 * and the expert analysis. That work posts its results back through the Dispatcher. User actions
 * go back to the host through the ActionNeeded, ChannelNeeded, CropNeeded and IsRecChanged events,
 * and most view options are kept in Settings.Default.
 */
namespace JalvaRel.Server.Diagnostic.Charts {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Threading;
    using JalvaRel.Data;
    using JalvaRel.Data.IXVANOR;
    using JalvaRel.IO.F73;
    using JalvaRel.PdExpert;
    using System.Xml.Serialization;
    using netExtensionLib.Collections;
    using netExtensionLib.net4.Wpf;
    using JalvaRel.Server.Diagnostic.Tools.Properties;
    using Odyssey.Controls.Classes;
    using JalvaRel.Server.Diagnostic.Tools;
    using JalvaRel.IO;
    using Microsoft.Win32;
    using System.Windows.Input;
    using JalvaRel.Filtering;
    using JalvaRel.CommonObjects;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;

    /// <summary>
    /// Interaction logic for RuntimeChannel.xaml
    /// </summary>
    public partial class RuntimeChannel : UserControl, IDisposable, INotifyPropertyChanged {
        private bool _isDemo;
        /// <summary>
        /// _isGainFrozen raises no change notification. While it is true, setting Gain still
        /// updates the value and the button visibility, but it does not close the gain popup or ask
        /// the host to write the gain.
        /// </summary>
        private bool _canAdjustGain, _canCrop, _isGainFrozen;
        /// <summary>
        /// Single store of received frames, keyed by channel number. Animate adds to it on the UI
        /// thread and KeepBuffer trims it on a pool thread. The small overview, GetQ02Data,
        /// Analize, the TDR window and calibration all read from this same instance.
        /// </summary>
        private readonly MonitorDataBuffer _buffer = new MonitorDataBuffer();
        /// <summary>
        /// Additional channel of the most recent Animate call, or null when only the main channel
        /// is shown. Q02ResolveCallback1 and HandleCommonScaleChanged use it to decide whether the
        /// second view takes part.
        /// </summary>
        private int? _lastAdditional;
        private bool? isFiltered;
        private Dictionary<int, string> _channelNames;
        private PdExpertSettings _pdExpertSettings;
        /// <summary>
        /// Static, so every RuntimeChannel instance shares this one analyser. Analize calls it only
        /// while holding the _lock of its own instance.
        /// </summary>
        private static readonly JalvaRel.PdExpert.PdExpert expert = new JalvaRel.PdExpert.PdExpert();
        private bool _isPlayback;
        private bool _recEnabled;
        /// <summary>
        /// Set by every Animate call. small_BeforeRedrew trims the buffer itself only when no frame
        /// has arrived for more than 2.5 seconds, because while frames arrive KeepBuffer trims
        /// after each one.
        /// </summary>
        private DateTime _lastAnimateTime = DateTime.Now;
        /// <summary>
        /// _isfftProc and _lastFftTime throttle Proc100500Async. Animate starts a new run only when
        /// none is running and more than 2.4 seconds have passed since the last run finished,
        /// whether that run failed or not.
        /// </summary>
        private bool _isfftProc;
        private DateTime _lastFftTime = DateTime.MinValue;
        /// <summary>
        /// Plugin passed to the latest Animate call. Group changes, calibration, the TDR window and
        /// the calibration button's visibility all cast it to optional interfaces and do nothing,
        /// or hide the feature, when the cast fails.
        /// </summary>
        private IMonitoringDataReader _reader;
        /// <summary>
        /// Read from the reader once and then reused on every frame. Start sets it back to null so
        /// that the next frame rebuilds the group list.
        /// </summary>
        private DataReaderGroupCollection _groupSettings;
        /// <summary>
        /// Minimum number of seconds between two expert analyses, measured with _pdExtertStopwatch.
        /// </summary>
        private const double PDEXPERTINTERVAL = 5.0;
        /// <summary>
        /// Ticks once per second while recording, to blink the record button and show the elapsed
        /// time. RecClick starts and stops it.
        /// </summary>
        private readonly DispatcherTimer _recTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Serialises Analize runs, so at most one analysis of this instance works on the buffer at
        /// a time.
        /// </summary>
        private readonly object _lock = new object();
        private readonly ObservableCollection<ChannelGroupViewModel> _channelGroups = new ObservableCollection<ChannelGroupViewModel>();
        /// <summary>
        /// Bound to pdExpertNewList in the constructor and cleared by ResetScale.
        /// </summary>
        internal ObservableCollection<ChannelDefects> ClassifierResult { get; } = new ObservableCollection<ChannelDefects>();

        /// <summary>
        /// Order matters here. InvertEffect is get-only and raises no notification, so it is set
        /// before InitializeComponent creates the bindings that read it. The named parts (small,
        /// channel3d0, channel3d1, defectList, groupList) exist only after InitializeComponent, so
        /// every later step that touches them must follow it.
        /// </summary>
        public RuntimeChannel() {
            InvertEffect = PRPDControl.Contrast ? new InvertEffect() : null;
            InitializeComponent();
            _recTimer.Tick += _recTimer_Tick;
            // In the Start state the stop and pause buttons are enabled and start is disabled.
            SetButtonState(RuntimeAction.Start);
            small.Buffer = _buffer;
            // Applies the saved amplitude unit to both 3D views before any data arrives.
            foreach (var item in this.AllChennels) {
                item.IsAmplitudeInNc = JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ConvertVToNC;
            }
            JalvaRel.PdExpert.PdExpert.SetDefaultName();
            SkinManager.SkinId = SkinId.OfficeSilver;
            defectList.ItemsSource = _defects;
            // Both TryLoadCam and TryRestore handle their own errors, so a bad saved camera or
            // layout does not stop the control from loading.
            TryLoadCam();
            TryRestore();
            _messages.CollectionChanged += _messages_CollectionChanged;
            // Each 3D view pulls its Q02 data through a callback. View 0 asks for the main channel
            // and view 1 for the additional channel, and view 1 gets null when no additional
            // channel is shown.
            channel3d0.Q02ResolveCallback = Q02ResolveCallback0;
            channel3d1.Q02ResolveCallback = Q02ResolveCallback1;
            // All three views get the RuntimeScaleSettings instance created by the field
            // initialiser, which runs before this constructor body. Setting ScaleSettings later
            // replaces only this control's reference, not the one the views hold.
            channel3d0.ScaleSettings = this.ScaleSettings;
            channel3d1.ScaleSettings = this.ScaleSettings;
            small.ScaleSettings = this.ScaleSettings;
            // Starting the stopwatch here means the first expert analysis can run only after
            // PDEXPERTINTERVAL seconds have passed.
            _pdExtertStopwatch.Start();
            groupList.ItemsSource = _channelGroups;
            pdExpertNewList.ItemsSource = ClassifierResult;
            // The classifier result list starts hidden, and the defect list filled by
            // SyncAnalisisResult is shown instead.
            pdExpertNew.Visibility = Visibility.Collapsed;
            pdExpertOld.Visibility = Visibility.Visible;
        }

        public bool IsDemo {
            get {
                return _isDemo;
            }
            set {
                // Raises PropertyChanged only on a real change.
                if (_isDemo != value) {
                    _isDemo = value;
                    OnPropertyChanged(nameof(IsDemo));
                }
            }
        }

        public Brush MainForeground {
            get {
                // Black text in normal mode and white when PRPDControl.Contrast is set. The value
                // is computed on each read and never notified.
                if (!PRPDControl.Contrast) {
                    return Brushes.Black;
                }
                return Brushes.White;
            }
        }

        /// <summary>
        /// An InvertEffect instance when PRPDControl.Contrast was set at construction, otherwise
        /// null.
        /// </summary>
        public ShaderEffect InvertEffect { get; }

        /// <summary>
        /// Notifies on every set, even when the value is the same. Animate uses it to decide
        /// whether to ask the host to read the gain.
        /// </summary>
        public bool CanAdjustGain {
            get {
                return _canAdjustGain;
            }
            set {
                _canAdjustGain = value;
                OnPropertyChanged(nameof(CanAdjustGain));
            }
        }

        public bool CanCrop {
            get {
                return _canCrop;
            }
            set {
                _canCrop = value;
                OnPropertyChanged(nameof(CanCrop));
            }
        }


        /// <summary>
        /// Starts at 30. This class only stores the value and notifies bindings, and raising
        /// CropNeeded leaves its use to the host.
        /// </summary>
        private uint _cropNext = 30;
        public uint CropNext {
            get {
                return _cropNext;
            }
            set {
                _cropNext = value;
                OnPropertyChanged(nameof(CropNext));
            }
        }

        public bool IsGainFrozen {
            get {
                return _isGainFrozen;
            }
            set {
                _isGainFrozen = value;
            }
        }

        /// <summary>
        /// _N is the initial state. While Gain stays _N and CanAdjustGain is true, every frame with
        /// a non-UHF channel makes Animate ask the host to read the gain.
        /// </summary>
        private PDGain _gain = PDGain._N;
        public PDGain Gain {
            get {
                return _gain;
            }
            set {
                if (_gain == value) {
                    return;
                }
                _gain = value;
                OnPropertyChanged(nameof(Gain));
                // The gain button is hidden for _NotSupported and _N and shown for any other gain
                // value.
                switch (_gain) {
                    case PDGain._NotSupported:
                    case PDGain._N:
                        gainbutton.Visibility = Visibility.Collapsed;
                        break;

                    default:
                        gainbutton.Visibility = Visibility.Visible;
                        break;
                }
                // Unless gain is frozen, a change closes the gain popup and asks the host to write
                // the new value. SetButtonState has no case for GainWriteNeeded, so the start,
                // stop and pause buttons are left as they are.
                if (!_isGainFrozen) {
                    popupGain.IsOpen = false;
                    OnActionNeeded(RuntimeAction.GainWriteNeeded);
                }
            }
        }

        public StackPanel ExtraButtonPanel {
            get {
                return extraButtonPanel;
            }
        }

        /// <summary>
        /// Read straight from the saved settings; this control has no setter for it.
        /// </summary>
        public bool AutoStop {
            get {
                return JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.AutoStop;
            }
        }

        /// <summary>
        /// Returns view 0's data for the last main channel. Before the first frame _lastChannel is
        /// -1, which GetQ02Data casts to uint 4294967295. No buffer key is that large, since
        /// Animate never buffers channels above 255, so the result is null.
        /// </summary>
        private Q02CalculationData Q02ResolveCallback0() {
            return GetQ02Data(_lastChannel);
        }

        private Q02CalculationData Q02ResolveCallback1() {
            if (_lastAdditional.HasValue) {
                return GetQ02Data(_lastAdditional.Value);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the channel has no buffer entry or when anything throws. An entry with
        /// no items gives an empty value array with the entry's length. Otherwise the item's
        /// GetQ02Data is limited to the last _maxKeepSeconds, and its pair is passed with Value
        /// first and Key second, in the same (values, length) order used for the empty case.
        /// </summary>
        public Q02CalculationData GetQ02Data(int channel) {
            try {
                MonitorDataBufferItem data;
                if (_buffer.Items.TryGetValue((uint)channel, out data)) {
                    if (data.Count == 0) {
                        return new Q02CalculationData(new float[0], data.Lenght);
                    }
                    var values = data.GetQ02Data(TimeSpan.FromSeconds(_maxKeepSeconds));
                    return new Q02CalculationData(values.Value, values.Key);
                }

                return null;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Saves the shared factory and then drops this control's reference, so a second call does
        /// nothing. After this, Animate skips its Filter step, because it calls Filter through a
        /// null-conditional.
        /// </summary>
        private void SaveScaleSettings()
        {

            try {
                if (_scaleSettings == null) {
                    return;
                }
                RuntimeScaleSettings.SaveFactory();
                _scaleSettings = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the shared factory instance with both filter flags switched off. If reading the
        /// factory throws, a new default instance is used instead, so the field is never null at
        /// construction.
        /// </summary>
        private static RuntimeScaleSettings LoadScaleSettings() {
            try {
                var factory = RuntimeScaleSettings.Factory;
                factory.SetFilterEnabled(false, false);
                return factory;
            }
            catch {
                return new RuntimeScaleSettings();
            }
        }

        RuntimeScaleSettings _scaleSettings = LoadScaleSettings();

        public RuntimeScaleSettings ScaleSettings {
            get {
                return _scaleSettings;
            }
            set {
                _scaleSettings = value;
                OnPropertyChanged(nameof(ScaleSettings));
            }
        }

        /// <summary>
        /// Keeps alarmText in step with Messages: hidden when the list is empty, otherwise visible
        /// with all messages joined one per line. Visibility is written only when it changes. A
        /// change made off the UI thread would throw when touching alarmText, and the catch
        /// swallows it.
        /// </summary>
        private void _messages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            try {
                if (_messages.Count == 0) {
                    if (alarmText.Visibility != Visibility.Collapsed) {
                        alarmText.Visibility = Visibility.Collapsed;
                    }
                }
                else {
                    if (alarmText.Visibility != Visibility.Visible) {
                        alarmText.Visibility = Visibility.Visible;
                    }
                    alarmText.Text = string.Join(Environment.NewLine, _messages);
                }
            }
            catch {
            }
        }

        private readonly ObservableCollection<string> _messages = new ObservableCollection<string>();
        public ObservableCollection<string> Messages {
            get {
                return _messages;
            }
        }

        /// <summary>
        /// The getter returns null before the template part exists or when its content is not a
        /// Control. The setter assumes batteryContent exists.
        /// </summary>
        public System.Windows.Controls.Control BatteryControl {
            get {
                if (batteryContent == null) {
                    return null;
                }

                return batteryContent.Content as Control;
            }
            set {
                batteryContent.Content = value;
            }
        }

        /// <summary>
        /// Yields only the 3D views that still exist. Dispose sets both to null, after which the
        /// sequence is empty and every loop over it does nothing.
        /// </summary>
        public IEnumerable<Channel3DAnimated> AllChennels {
            get {
                if (channel3d0 != null) {
                    yield return channel3d0;
                }
                if (channel3d1 != null) {
                    yield return channel3d1;
                }
            }
        }

        /// <summary>
        /// Restores the pane height from the saved settings, not from a click, and copies the fixed
        /// maximum scales from colorControl into both views. Any failure leaves the XAML defaults
        /// in place.
        /// </summary>
        private void TryRestore() {
            try {
                RestoreLayout(false);
                channel3d0.FixedMaxPPS = colorControl.RFixedMaxAmpPPS;
                channel3d0.FixedMaxAmp = colorControl.RFixedMaxAmp;
                channel3d0.FixedMaxAmpUhf = colorControl.RFixedMaxAmpUhf;
                channel3d1.FixedMaxPPS = colorControl.RFixedMaxAmpPPS;
                channel3d1.FixedMaxAmp = colorControl.RFixedMaxAmp;
                channel3d1.FixedMaxAmpUhf = colorControl.RFixedMaxAmpUhf;
            }
            catch {
            }
        }

        public bool ChartOnTop {
            get {
                return JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ChartOnTop;
            }
            set {
                // A real change swaps the two panes through RestoreLayout(true), so the current
                // size ratio is kept.
                if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ChartOnTop == value) {
                    return;
                }
                JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ChartOnTop = value;
                OnPropertyChanged(nameof(ChartOnTop));
                RestoreLayout(true);
            }
        }

        bool _isPlotAtTop = JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ChartOnTop;

        /// <summary>
        /// Puts the chart pane and the trend pane in grid rows 0 and 2 according to ChartOnTop. On
        /// start-up mainOnlineRd gets the saved star value. On a toggle, the ratios are measured
        /// before the rows move. For example, a 300 px main pane and a 100 px trend pane give pr1 =
        /// 3 and pr2 ≈ 0.33. mainOnlineRd then takes pr2 when the chart goes to the top and pr1
        /// otherwise, against 1 star for trendOnlineRd.
        /// </summary>
        private void RestoreLayout(bool onClick) {
            try {
                if (!onClick) {
                    mainOnlineRd.Height = new GridLength(JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.MainOnlinePane, GridUnitType.Star);
                }
                var pr1 = (mainOnlinePane.ActualHeight) / trendOnlinePane.ActualHeight;
                var pr2 = (trendOnlinePane.ActualHeight) / mainOnlinePane.ActualHeight;
                if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ChartOnTop) {
                    Grid.SetRow(mainOnlinePane, 2);
                    Grid.SetRow(trendOnlinePane, 0);
                }
                else {
                    Grid.SetRow(mainOnlinePane, 0);
                    Grid.SetRow(trendOnlinePane, 2);
                }
                if (onClick) {
                    if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ChartOnTop) {
                        mainOnlineRd.Height = new GridLength(pr2, GridUnitType.Star);
                        trendOnlineRd.Height = new GridLength(1, GridUnitType.Star);
                    }
                    else {
                        mainOnlineRd.Height = new GridLength(pr1, GridUnitType.Star);
                        trendOnlineRd.Height = new GridLength(1, GridUnitType.Star);
                    }
                }
            }
            catch {

            }
        }

        /// <summary>
        /// Stores the height ratio that RestoreLayout applies to mainOnlineRd at start-up, clamped
        /// to 0.01..10. For example, with the chart not on top, a 600 px main pane over a 40 px
        /// trend pane gives 15, which is saved as 10. A zero-height divisor gives infinity, which
        /// also becomes 10.
        /// </summary>
        private void SaveLayout() {
            double result;
            if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ChartOnTop) {
                result = (trendOnlinePane.ActualHeight) / mainOnlinePane.ActualHeight;
            }
            else {
                result = (mainOnlinePane.ActualHeight) / trendOnlinePane.ActualHeight;
            }
            JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.MainOnlinePane = Math.Min(10, Math.Max(0.01, result));
        }

        /// <summary>
        /// Сохраняем настройки
        /// </summary>
        public void Save() {
            // Writes the trend selection byte, the pane ratio and the scale settings in that
            // order. Everything sits in one try, so a failure skips the remaining steps without
            // notice.
            try {
                JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.OLTdrs = _selection.ToByte();
                SaveLayout();
                SaveScaleSettings();
            }
            catch {

            }
        }

        /// <summary>
        /// Runs before each redraw of the small overview. While paused nothing is trimmed, so the
        /// paused picture stays in the buffer. Otherwise the buffer is trimmed only when no frame
        /// has arrived for over 2.5 seconds, for example after the stream stops, so old data still
        /// ages out without new frames.
        /// </summary>
        private void small_BeforeRedrew(object sender, EventArgs e) {
            try {
                if (IsPaused) {
                    return;
                }
                if ((DateTime.Now - _lastAnimateTime).TotalSeconds > 2.5) {
                    _buffer.Keep(TimeSpan.FromSeconds(MaxKeepSeconds), TimeSpan.FromMinutes(KeepTrend));
                }
            }
            catch {
            }
        }

        /// <summary>
        /// -1 until the first Animate call, and set at the end of each call that reaches that
        /// point.
        /// </summary>
        private int _lastChannel = -1;
        public int LastChannel {
            get {
                return _lastChannel;
            }
        }

        public bool CommonScale {
            get {
                return JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.CommonScale;
            }
            // The value lives in Settings.Default. A real change notifies bindings and then
            // rescales the views through HandleCommonScaleChanged.
            set {
                try {
                    if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.CommonScale == value) {
                        return;
                    }
                    JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.CommonScale = value;
                    OnPropertyChanged(nameof(CommonScale));
                    HandleCommonScaleChanged();
                }
                catch {

                }
            }
        }

        public bool IsAmplitudeInNc {
            get {
                return JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ConvertVToNC;
            }
            // Switching units clears each view's buffer and resets its maxima to MaxAmp 0 and
            // UhfMax -75 with FirstScale set, so the next frames rebuild the scale in the new
            // unit. No PropertyChanged is raised, and the shared frame buffer is kept.
            set {
                try {
                    if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ConvertVToNC == value) {
                        return;
                    }

                    JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ConvertVToNC = value;
                    foreach (var item in this.AllChennels) {
                        item.ClearBuffer();
                        item.IsAmplitudeInNc = JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.ConvertVToNC;
                        item.MaxAmp = 0;
                        item.UhfMax = -75;
                        item.FirstScale = true;
                    }
                }
                catch {

                }
            }
        }

        public bool? IsFiltered {
            get {
                return isFiltered;
            }
            set {
                isFiltered = value;
                OnPropertyChanged(nameof(IsFiltered));
            }
        }

        /// <summary>
        /// Each view gets its own clone of the saved camera, so moving one view's camera does not
        /// change the other's object. The CameraChanged handlers are attached even when no camera
        /// was saved.
        /// </summary>
        private void TryLoadCam() {
            try {
                var camera = CameraInfo.FromXml(JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.CameraInDynamic);
                if (camera != null) {
                    foreach (Channel3DAnimated item in this.AllChennels) {
                        item.Camera = camera.Clone();
                    }
                }
                foreach (Channel3DAnimated item in this.AllChennels) {
                    item.CameraChanged += channel3d_CameraChanged;
                }
            }
            catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        public Dictionary<int, string> ChannelNames {
            get {
                return _channelNames;
            }
            // Also passed to the small overview, which may not exist yet if this is set before
            // InitializeComponent. Group names, channel titles and classifier names read this
            // dictionary when they are built.
            set {
                _channelNames = value;
                if (small != null) {
                    small.ChannelNames = _channelNames;
                }
            }
        }

        public PdExpertSettings PdExpertSettings {
            get {
                return _pdExpertSettings;
            }
            set {
                _pdExpertSettings = value;
            }
        }

        /// <summary>
        /// Trend history in minutes. The setter saves it and hands it to the trend and to every
        /// visible RuntimeTrend inside defectList as seconds, so 5 minutes become 300 seconds.
        /// </summary>
        private double _keepTrend = JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.KeepTrend;
        public double KeepTrend {
            get {
                return _keepTrend;
            }
            set {
                if (_keepTrend == value) {
                    return;
                }
                JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.KeepTrend = value;
                _keepTrend = value;
                trend.MaxKeepSeconds = TimeSpan.FromMinutes(_keepTrend).TotalSeconds;
                foreach (RuntimeTrend item in this.defectList.FindVisualChildren<RuntimeTrend>()) {
                    item.MaxKeepSeconds = TimeSpan.FromMinutes(_keepTrend).TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Frame history in seconds. The setter saves it and applies it to both views and to the
        /// buffer. GetQ02Data and the trimming in KeepBuffer and small_BeforeRedrew read the
        /// current value.
        /// </summary>
        private double _maxKeepSeconds = JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.KeepPrpdSec;
        public double MaxKeepSeconds {
            get {
                return _maxKeepSeconds;
            }
            set {
                if (_maxKeepSeconds == value) {
                    return;
                }
                JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.KeepPrpdSec = value;
                _maxKeepSeconds = value;
                foreach (Channel3DAnimated item in this.AllChennels) {
                    item.MaxKeepSeconds = value;
                }
                _buffer.MaxKeepSeconds = value;
            }
        }

        private double _modelOpacity = 0.5;
        public double ModelOpacity {
            get {
                return _modelOpacity;
            }
            // Pushed to both views on every set, equal or not. The value is never read back from
            // the views.
            set {
                _modelOpacity = value;
                foreach (Channel3DAnimated item in this.AllChennels) {
                    item.ModelOpacity = value;
                }
            }
        }

        /// <summary>
        /// Чистка буферов
        /// </summary>
        public void Clear(bool clearGlobalBuffer = true) {
            // Restarting the stopwatch delays the next expert analysis by a full interval after a
            // clear. Passing false keeps the frame buffer, while the views, the trend and the
            // defect list are still emptied.
            _pdExtertStopwatch.Restart();
            defectList.Visibility = Visibility.Collapsed;
            if (clearGlobalBuffer) {
                _buffer.Clear();
            }
            foreach (Channel3DAnimated item in AllChennels) {
                item.Clear();
            }
            trend.Clear();
            _defects.Clear();
        }

        /// <summary>
        /// Uses the configured name when channelNames has the key, otherwise the Channel resource
        /// with a one-based number. add appends the Additional resource in parentheses. For
        /// example, channel 2 with no names and add true gives "Channel 3 (Additional)" in the
        /// resource texts.
        /// </summary>
        public static string GetChannelName(int channel, Dictionary<int, string> channelNames, bool add) {
            if (channelNames != null && channelNames.ContainsKey(channel)) {
                if (add) {
                    return string.Format("{0} ({1})", channelNames[channel], JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Additional);
                }
                else {
                    return channelNames[channel];
                }
            }
            else {
                if (add) {
                    return string.Format("{0} {1} ({2})", JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Channel, channel + 1, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Additional);
                }
                else {
                    return string.Format("{0} {1}", JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Channel, channel + 1);
                }
            }
        }

        /// <summary>
        /// Shows the temperature only for values strictly between -70 and 180, and the humidity
        /// only in (0, 100]. Other values, such as a humidity of 0, hide the text instead of
        /// showing it. Both values are formatted as whole numbers.
        /// </summary>
        private void AddMiscParameters(MonitorDataDescriptor data) {
            try {
                if (data.Temperature > -70 && data.Temperature < 180) {
                    if (temperText.Visibility != Visibility.Visible) {
                        temperText.Visibility = Visibility.Visible;
                    }
                    temperText.Text = string.Format("{0}={1:0}{2}", JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Temperature, data.Temperature, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.TemperatureUnits);
                }
                else {
                    if (temperText.Visibility != Visibility.Collapsed) {
                        temperText.Visibility = Visibility.Collapsed;
                    }
                }
                if (data.Humidity > 0 && data.Humidity <= 100) {
                    if (humText.Visibility != Visibility.Visible) {
                        humText.Visibility = Visibility.Visible;
                    }
                    humText.Text = string.Format("{0}={1:0}{2}", JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Humidity, data.Humidity, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.HumidityUnits);
                }
                else {
                    if (humText.Visibility != Visibility.Collapsed) {
                        humText.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch {
            }
        }

        public bool IsPlayback {
            get {
                return _isPlayback;
            }
            // Also notifies RecVisibility, which depends on this flag.
            set {
                _isPlayback = value;
                OnPropertyChanged(nameof(IsPlayback));
                OnPropertyChanged(nameof(RecVisibility));
            }
        }

        public bool RecEnabled {
            get {
                return _recEnabled;
            }
            set {
                _recEnabled = value;
                OnPropertyChanged(nameof(RecVisibility));
            }
        }

        /// <summary>
        /// The record controls are visible only in live mode with recording enabled, never during
        /// playback.
        /// </summary>
        public Visibility RecVisibility {
            get {
                if (!_isPlayback && _recEnabled) {
                    return Visibility.Visible;
                }
                else {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Passes through to the trend and returns null, or ignores the set, while the trend does
        /// not exist.
        /// </summary>
        public DateTime? PlaybackTime {
            get {
                if (trend == null) {
                    return null;
                }

                return trend.PlaybackTime;
            }
            set {
                if (trend == null) {
                    return;
                }

                trend.PlaybackTime = value;
            }
        }

        /// <summary>
        /// Loaded from the byte saved in OLTdrs and written back by Save. Its Pow, Amp and Count
        /// flags, when true, hide the matching texts in SetInfoText. Amp also skips the Q02
        /// calculation in GetQ02AndPower.
        /// </summary>
        readonly TrendSelectionService _selection = TrendSelectionService.FromByte(JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.OLTdrs);
        public TrendSelectionService Selection {
            get {
                return _selection;
            }
        }

        /// <summary>
        /// Rescales one view to the peak of its own channel. It takes the buffered items whose
        /// timestamp lies within the view's MaxKeepSeconds of the newest item; with 10 seconds, an
        /// item 12 seconds older than the newest is left out. It returns unchanged when the channel
        /// has no entry, no newest item or no pulses.
        /// </summary>
        private void HadleCommonScale3D(Channel3DAnimated channel, int number) {
            try {
                MonitorDataBufferItem data;
                if (!_buffer.Items.TryGetValue((uint)number, out data)) {
                    return;
                }
                var lsat = data.Last();
                if (lsat == null) {
                    return;
                }
                var range = from i in data where (lsat.Timestamp - i.Value.Timestamp).TotalSeconds < channel.MaxKeepSeconds select i.Value.Pulses;
                if (!range.SelectMany(v => v).Any()) {
                    return;
                }
                // Views with IsUHf use the signed maximum as their UhfMax. Other views use the
                // largest absolute amplitude, multiplied by the newest item's Sens when amplitudes
                // are shown in nC. The matrix is rescaled from the old maximum before the new
                // maximum is stored.
                if (channel.IsUHf) {
                    var amp = range.SelectMany(v => v).Max(p => p.ActualAmplitude);
                    channel.RescalePrpdMatrix(channel.UhfMax, amp);
                    channel.UhfMax = (float)amp;
                }
                else {
                    var amp = range.SelectMany(v => v).Max(p => Math.Abs(p.ActualAmplitude));
                    if (channel.IsAmplitudeInNc) {
                        amp = amp * (float)lsat.Sens;
                    }
                    channel.RescalePrpdMatrix(channel.MaxAmp, amp);
                    channel.MaxAmp = (float)amp;
                }
            }
            catch {
            }
        }

        /// <summary>
        /// When the common scale is turned off, each view is rescaled back to its own channel's
        /// peak. When it is turned on nothing is rescaled here, because Animate equalises the two
        /// views on each frame that has an additional channel. In both cases the trend is redrawn
        /// from the latest buffered data with the new flag.
        /// </summary>
        private void HandleCommonScaleChanged() {
            try {
                if (!this.CommonScale) {
                    HadleCommonScale3D(channel3d0, _lastChannel);
                    if (_lastAdditional != null) {
                        HadleCommonScale3D(channel3d1, _lastAdditional.Value);
                    }
                }

                var last = _buffer.Last(_lastChannel, _lastAdditional);
                if (last == null) {
                    return;
                }


                trend.Animate(last, _lastChannel, _lastAdditional, _buffer, this.IsAmplitudeInNc, _selection.Selection, this.CommonScale);
            }
            catch {
            }
        }

        /// <summary>
        /// NaN means the shift is not known yet, and the first Animate call then takes it from the
        /// frame. The getter rounds to whole degrees, and NaN stays NaN.
        /// </summary>
        private double _manualPhaseShift = double.NaN;
        public double ManualPhaseShift {
            get {
                return Math.Round(_manualPhaseShift);
            }
            set {
                if (_manualPhaseShift == value) {
                    return;
                }
                // Any change clears the 3D data, the buffer and the defects through
                // ResetForPhaseShift, so the views restart with data drawn under the new shift.
                _manualPhaseShift = value;
                OnPropertyChanged(nameof(ManualPhaseShift));
                OnPropertyChanged(nameof(ManualPhaseShiftInverted));
                ResetForPhaseShift();
            }
        }

        /// <summary>
        /// Maps between the shift and 360 minus it. For example, a shift of 30 reads as 330,
        /// setting 330 gives a shift of 30, and 0 maps to 0 because 360 % 360 is 0.
        /// </summary>
        public double ManualPhaseShiftInverted {
            get {
                return (360 - _manualPhaseShift) % 360;
            }
            set {
                ManualPhaseShift = (360 - value) % 360;
                OnPropertyChanged(nameof(ManualPhaseShiftInverted));
            }
        }

        /// <summary>
        /// Called on every frame, but it does its work only while _groupSettings is null. It builds
        /// the group list from the reader's CurrentGroupSettings when the reader supports groups.
        /// With one group or none, the settings are still stored, so the check is not repeated on
        /// later frames. The button and list appear only when there are two or more groups.
        /// </summary>
        private void ProcessSelectedGroup() {
            try {
                // Проверяем, установлены ли мы уже
                if (_groupSettings == null) {
                    // Проверяем, поддерживает ли плагин группы
                    var groupControl = _reader as IMonitoringDataReaderGroup;
                    if (groupControl != null && groupControl.CurrentGroupSettings != null) {
                        _groupSettings = groupControl.CurrentGroupSettings;
                        if (_groupSettings != null && _groupSettings.Groups.Count > 1) {
                            groupbutton.Visibility = Visibility.Visible;
                            _channelGroups.Clear();
                            foreach (var item in _groupSettings.Groups.Values) {
                                // Group names are one-based, so group Id 0 is shown as
                                // "ChanelGroup 1".
                                ChannelGroupViewModel model = new ChannelGroupViewModel {
                                    Id = item.Id,
                                    Name = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.ChanelGroup} {item.Id + 1}"
                                };

                                var names = new List<string>();
                                foreach (var channel in item.Channels) {
                                    string cName;
                                    // A configured channel name is used as it is. Only the default
                                    // "Channel N" name gets the filter-source suffix, for channels
                                    // marked IsFilterChannel.
                                    if (ChannelNames == null || !ChannelNames.TryGetValue((int)channel.Value.Channel, out cName)) {
                                        cName = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Channel} {channel.Value.Channel + 1}";
                                        if (channel.Value.IsFilterChannel) {
                                            cName += " " + JalvaRel.Server.Diagnostic.Tools.Properties.Resources.ChannelGroupFilterSource;
                                        }
                                    }
                                    names.Add(cName);
                                }

                                if (names.Count > 0) {
                                    model.Description = String.Join(Environment.NewLine, names);
                                }
                                _channelGroups.Add(model);
                            }

                            // Highlights the group the reader reports as selected. It also asks
                            // the host to show that group's lowest-numbered non-filter channel as
                            // the main channel. Setting SelectedItem raises
                            // groupList_SelectionChanged, which returns at once because the id
                            // equals SelectedGroupId.
                            var selected = _channelGroups.FirstOrDefault(g => g.Id == _groupSettings.SelectedGroupId);
                            if (selected != null) {
                                DataReaderGroup current;
                                if (_groupSettings.Groups.TryGetValue((ushort)_groupSettings.SelectedGroupId, out current)) {
                                    var first = current.Channels.Values.OrderBy(c => c.Channel).FirstOrDefault(c => !c.IsFilterChannel);
                                    if (first != null) {
                                        OnChannelNeeded((int)first.Channel, false);
                                    }
                                }
                                groupList.SelectedItem = selected;
                                groupList.ScrollIntoView(selected);
                            }
                        }
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Runs on a pool thread after each buffered frame. If the enabled channels of the frame,
        /// sorted, differ from the sorted buffer keys, the buffer is emptied. For example, keys
        /// {0,1} against enabled channels {0,1,2} trigger this. Then it always trims the buffer to
        /// MaxKeepSeconds of frames and KeepTrend minutes of trend.
        /// </summary>
        private void KeepBuffer(object state) {
            try {
                MonitorDataDescriptor data = state as MonitorDataDescriptor;
                if (data != null && _buffer.Items.Count > 0 && data.Data.Count > 0) {
                    // проверяем, возможно изменился порядок датчиков
                    if (!data.Data.Where(i => i.IsEnabled).OrderBy(i => i.Channel).Select(i => i.Channel).SequenceEqual(_buffer.Items.Keys.OrderBy(k => k))) {
                        var channelData = data.Data.FirstOrDefault(i => i.IsEnabled);
                        _buffer.Items.Clear();
                        // Dispatcher.Invoke blocks this pool thread until the UI thread has run
                        // the lambda. The host is asked to switch to the frame's first enabled
                        // channel, and the views are reset, only when that channel is not already
                        // the main one.
                        Dispatcher.Invoke(new Action<MonitorDataDescriptor, MonitorData>((source, first) => {
                            if (first != null) {
                                if (_lastChannel != first.Channel) {
                                    OnChannelNeeded((int)first.Channel, false);
                                    ResetAndClear();
                                }
                            }
                        }), data, channelData);
                    }
                }
                _buffer.Keep(TimeSpan.FromSeconds(this.MaxKeepSeconds), TimeSpan.FromMinutes(this.KeepTrend));
            }
            catch {

            }
        }

        private static double Scale(double value, double min, double max, double minScale, double maxScale) {
            var ret = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (Double.IsNaN(ret) || Double.IsInfinity(ret))
                return minScale;

            if (ret < minScale)
                return minScale;
            if (ret > maxScale)
                return maxScale;
            return ret;
        }

        public void Animate(MonitorDataDescriptor data, int channel, int? additionalChannel, IMonitoringDataReader plugin, bool refreshPrps = true) {
            try {
                // Must be called on the UI thread, because it writes to controls directly. The
                // plugin is remembered for group changes, calibration and the TDR window.
                _reader = plugin;
                if (plugin != null) {
                    // The frequency table area is only ever hidden here, and the TDR button below
                    // is only ever shown, so each stays that way for later frames.
                    if (plugin.FrequencyTable == null) {
                        if (freqTableGrid.Visibility != Visibility.Collapsed) {
                            freqTableGrid.Visibility = Visibility.Collapsed;
                        }
                    }
                    if (plugin.TdrControl.ReadTdrSupported) {
                        if (tdrOnline.Visibility != Visibility.Visible) {
                            tdrOnline.Visibility = Visibility.Visible;
                        }
                    }
                    plugin.SelectedChannel = channel;
                }

                // The first frame sets the shift from the device, moving a negative shift into
                // 0..360. For example, -30 becomes 330 and 400 becomes 40. Later frames whose
                // device shift differs from the manual one carry the manual value in
                // PhShiftManual.
                if (double.IsNaN(_manualPhaseShift)) {
                    _manualPhaseShift = ((((data.PhShift < 0) ? (360 + data.PhShift) : data.PhShift) % 360));
                    OnPropertyChanged(nameof(ManualPhaseShift));
                    OnPropertyChanged(nameof(ManualPhaseShiftInverted));
                }
                else {
                    if (data.PhShift != _manualPhaseShift) {
                        data.PhShiftManual = _manualPhaseShift;
                    }
                }
                var now = DateTime.Now;
                // The scale settings filter the frame before it is buffered. This step is skipped
                // after SaveScaleSettings has cleared the reference.
                _scaleSettings?.Filter(data);
                small.SelectedChannel = (uint)channel;
                _lastAnimateTime = now;
                // Counts the enabled non-UHF channels in this frame. A count above zero allows the
                // gain read request further down.
                int sin = 0;
                // A paused live display drops new frames. A paused playback sends no frames but the
                // one its host sends again on a channel change, which is still drawn.
                if (IsPaused && !_isPlayback) {
                    return;
                }
                // Only enabled channels are buffered. A channel number above 255 ends the whole
                // call: the channels already added from this frame stay buffered, but KeepBuffer,
                // the trend and all the views are skipped.
                foreach (var item in data.Data.Where(i => i.IsEnabled)) {
                    if (item.Channel > 255) {
                        return;
                    }
                    _buffer.Add(item.Channel, item, item.Timestamp, data);
                    if (!item.IsUHF) {
                        sin++;
                    }
                }

                Task.Factory.StartNew(KeepBuffer, data);
                // The gain read request repeats on every such frame until the host sets a Gain
                // other than _N.
                if (CanAdjustGain && sin > 0) {
                    if (_gain == PDGain._N) {
                        OnActionNeeded(RuntimeAction.GainReadNeeded);
                    }
                }

                freqText.Text = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.FreqSync}: {data.Freq:0.00} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Hz}";
                trend.Animate(data.Data, channel, additionalChannel, _buffer, this.IsAmplitudeInNc, _selection.Selection, this.CommonScale);
                // With refreshPrps false only the trend and the text panels are updated. When the
                // views were disposed the method stops here, before _lastChannel is updated.
                if (refreshPrps) {
                    if (channel3d0 == null) {
                        return;
                    }
                    channel3d0.Animate(data, channel);
                    channel3d0.Text = GetChannelName(channel, ChannelNames, false);
                    if (additionalChannel != null) {
                        // With a common scale and two views of the same kind, the smaller maximum
                        // is raised to the larger one and that view's matrix is rescaled. For
                        // example, MaxAmp values of 2 and 5 both become 5. Views of different
                        // kinds keep their own scales.
                        if (this.CommonScale) {
                            if (channel3d1.IsUHf == channel3d0.IsUHf && !channel3d1.IsUHf) {
                                var amp = Math.Max(channel3d0.MaxAmp, channel3d1.MaxAmp);
                                if (channel3d0.MaxAmp < amp) {
                                    channel3d0.RescalePrpdMatrix(channel3d0.MaxAmp, amp);
                                    channel3d0.MaxAmp = amp;
                                }
                                if (channel3d1.MaxAmp < amp) {
                                    channel3d1.RescalePrpdMatrix(channel3d1.MaxAmp, amp);
                                    channel3d1.MaxAmp = amp;
                                }
                            }
                            else if (channel3d1.IsUHf == channel3d0.IsUHf && channel3d1.IsUHf) {
                                var amp = Math.Max(channel3d0.UhfMax, channel3d1.UhfMax);
                                if (channel3d0.UhfMax < amp) {
                                    channel3d0.RescalePrpdMatrix(channel3d0.UhfMax, amp);
                                    channel3d0.UhfMax = amp;
                                }
                                if (channel3d1.UhfMax < amp) {
                                    channel3d1.RescalePrpdMatrix(channel3d1.UhfMax, amp);
                                    channel3d1.UhfMax = amp;
                                }
                            }
                        }
                        channel3d1.Animate(data, additionalChannel.Value);
                    }
                }
                // The second view's column is shown at one star or collapsed to Auto only when the
                // channel pair changes, so the layout is not rebuilt on every frame.
                if (_lastChannel != channel || _lastAdditional != additionalChannel) {
                    if (additionalChannel != null) {
                        if (channel3d1.Visibility != Visibility.Visible) {
                            channel3d1.Visibility = Visibility.Visible;
                            addRd.Width = new GridLength(1, GridUnitType.Star);
                        }
                        channel3d1.Text = GetChannelName(additionalChannel.Value, ChannelNames, true);
                    }
                    else {
                        if (channel3d1.Visibility != Visibility.Collapsed) {
                            channel3d1.Visibility = Visibility.Collapsed;
                            addRd.Width = GridLength.Auto;
                        }
                    }
                }
                // Stored before ProcessSelectedGroup, because that call may ask the host for
                // another channel and compares against these values.
                _lastChannel = channel;
                _lastAdditional = additionalChannel;
                ProcessSelectedGroup();

                // Expert analysis starts only for a ready main channel, when settings exist and no
                // analysis is running. It gets its own low-priority background thread. The second
                // Thread argument is the maximum stack size in bytes, 64 MiB.
                var ch = data.Data.FirstOrDefault(i => i.Channel == channel && i.IsReady);
                if (ch != null && _pdExpertSettings != null && !_isAnalisisRunning) {
                    new Thread(Analize, 67108864) {
                        IsBackground = true,
                        Priority = ThreadPriority.Lowest
                    }.Start(new object[] { ch, data });
                }

                MonitorData chadditional = null;
                if (additionalChannel != null) {
                    chadditional = data.Data.FirstOrDefault(i => i.Channel == additionalChannel.Value && i.IsReady);
                }
                // Q02 values for whichever of the main and additional channels are ready are
                // computed on a pool thread.
                if (ch != null || chadditional != null) {
                    Task.Factory.StartNew(GetQ02Async, new Tuple<MonitorData, MonitorData, MonitorDataDescriptor>(ch, chadditional, data));
                }

                if (_isfftProc == false) {
                    if ((now - _lastFftTime).TotalSeconds > 2.4) {
                        _isfftProc = true;
                        Task.Factory.StartNew(Proc100500Async, new KeyValuePair<bool, double>(additionalChannel != null, data.Freq));
                    }
                }
            }
            catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Runs on a pool thread. It converts view 0, and view 1 when an additional channel is
        /// shown, with ToUnipolarMatrix(96, 32) and passes each matrix with the frame frequency and
        /// 0.3 to PDProcessor50100.ProcessMatrix. The results are shown at ApplicationIdle
        /// priority, so they do not delay drawing.
        /// </summary>
        private void Proc100500Async(object state) {
            try {
                var data = (KeyValuePair<bool, double>)state;
                var fft = PDProcessor50100.ProcessMatrix(channel3d0.ToUnipolarMatrix(96, 32), data.Value, 0.3);
                this.Dispatcher.BeginInvoke(new Action<PDProcessor50100.Result>(dat => {
                    if (main10050.Visibility != Visibility.Visible) {
                        main10050.Visibility = Visibility.Visible;
                    }
                    main10050.ItemsSource = dat;
                }), DispatcherPriority.ApplicationIdle, fft);
                if (data.Key) {
                    var fft1 = PDProcessor50100.ProcessMatrix(channel3d1.ToUnipolarMatrix(96, 32), data.Value, 0.3);
                    this.Dispatcher.BeginInvoke(new Action<PDProcessor50100.Result>(dat => {
                        if (add10050.Visibility != Visibility.Visible) {
                            add10050.Visibility = Visibility.Visible;
                        }
                        add10050.ItemsSource = dat;
                    }), DispatcherPriority.ApplicationIdle, fft1);
                }
            }
            catch { }
            finally {
                // Always clears the busy flag and stamps the time, so a failed run still lets the
                // next one start 2.4 seconds later.
                _isfftProc = false;
                _lastFftTime = DateTime.Now;
            }
        }


        /// <summary>
        /// Pool-thread work. A missing channel leaves NaN for both its values, and everything is
        /// handed to GetPdiqo2Text on the UI thread at Background priority together with the
        /// sources and the frame.
        /// </summary>
        private void GetQ02Async(object state) {
            try {
                var data = state as Tuple<MonitorData, MonitorData, MonitorDataDescriptor>;
                double pdi = double.NaN, pdi1 = double.NaN, q02 = double.NaN, q021 = double.NaN;
                if (data.Item1 != null) {
                    GetQ02AndPower(data.Item1, out pdi, out q02);
                }
                if (data.Item2 != null) {
                    GetQ02AndPower(data.Item2, out pdi1, out q021);
                }
                this.Dispatcher.BeginInvoke(new Action<double, double, double, double, MonitorData, MonitorData, MonitorDataDescriptor>(GetPdiqo2Text),
                    DispatcherPriority.Background, pdi, q02, pdi1, q021, data.Item1, data.Item2, data.Item3);
            }
            catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// pdi is the channel's PDI as it is. q02 stays 0 when the amplitude text is hidden.
        /// Otherwise it comes from Q02 when there are at least 10 pulses; below that it is -75 for
        /// UHF channels and 0 for others, so 9 pulses on a UHF channel give -75.
        /// </summary>
        private void GetQ02AndPower(MonitorData data, out double pdi, out double q02) {
            pdi = data.PDI;
            q02 = 0;
            if (!_selection.Amp) {
                if (data.Pulses.Count >= 10) {
                    q02 = data.Q02();
                }
                else {
                    q02 = data.IsUHF ? -75 : 0;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. It refreshes temperature and humidity from the frame, shows the
        /// additional info panel only when an additional source exists, and fills the texts for
        /// each source that is present.
        /// </summary>
        private void GetPdiqo2Text(double pdi, double q02, double pdi1, double q021, MonitorData source, MonitorData source1, MonitorDataDescriptor data) {
            try {
                AddMiscParameters(data);
                if (source1 != null) {
                    if (additionalInfoPanel.Visibility != Visibility.Visible) {
                        additionalInfoPanel.Visibility = Visibility.Visible;
                    }
                }
                else {
                    if (additionalInfoPanel.Visibility == Visibility.Visible) {
                        additionalInfoPanel.Visibility = Visibility.Collapsed;
                    }
                }
                if (source != null) {
                    SetInfoText(pdi, q02, source, pdiText, q02Text, countText);
                }
                if (source1 != null) {
                    SetInfoText(pdi1, q021, source1, pdiText1, q02Text1, countText1);
                }
            }
            catch {

            }
        }

        /// <summary>
        /// q02 is first multiplied by the unit factor from PulseUnitTools. For non-UHF channels
        /// shown in nC it is then multiplied by Sens. UHF channels use the Energy label with the
        /// MKWT unit instead of Pdi with MWT. Texts whose selection flag is set keep their old
        /// content and are hidden.
        /// </summary>
        private void SetInfoText(double pdi, double q02, MonitorData source, TextBlock pdiBlock, TextBlock ampBlock, TextBlock countBlock) {
            try {
                string pdii = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MWT;
                string typel = PulseUnitTools.GetUnits(source.MeasurementType, this.IsAmplitudeInNc, source.IsUHF);
                string typ = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Pdi;
                q02 *= PulseUnitTools.GetAmpFactor(source.MeasurementType, IsAmplitudeInNc, source.IsUHF);
                if (source.IsUHF) {
                    pdii = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MKWT;
                    typ = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Energy;

                }
                else if (this.IsAmplitudeInNc) {
                    q02 = q02 * source.Sens;
                }

                if (source.IsUHF) {
                    if (!_selection.Pow) {
                        pdiBlock.Text = $"{typ}={pdi.SmartRound()} {pdii}";
                    }
                }
                else {
                    if (!_selection.Pow) {
                        pdiBlock.Text = $"{typ}={pdi.SmartRound()} {pdii}";
                    }
                }
                if (!_selection.Amp) {
                    ampBlock.Text = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Amplitude}={q02.SmartRound()} {typel}";
                }
                if (!_selection.Count) {
                    // The count is multiplied by the parent's Divider when that is above 1. For
                    // example, 120 filtered pulses with a divider of 4 are shown as 480.
                    int rase = source.FilteredPulseCount;
                    if (source.Parent.Divider > 1) {
                        rase *= source.Parent.Divider;
                    }
                    countBlock.Text = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulsesTotal}={rase:0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulsePerSec}";
                }
                SetVisibility(pdiBlock, !_selection.Pow);
                SetVisibility(ampBlock, !_selection.Amp);
                SetVisibility(countBlock, !_selection.Count);
            }
            catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Writes Visibility only when it changes.
        /// </summary>
        private static void SetVisibility(TextBlock block, bool value) {
            if (value && block.Visibility != Visibility.Visible) {
                block.Visibility = Visibility.Visible;
            }
            if (!value && block.Visibility != Visibility.Collapsed) {
                block.Visibility = Visibility.Collapsed;
            }
        }

        private void SyncNewResult(List<ChannelDefects> results) {
            try {
                var oldCount = ClassifierResult.Count;
                foreach (var result in results.OrderBy(r => r.Channel)) {
                    var found = ClassifierResult.FirstOrDefault(i => i.Channel == result.Channel);
                    if (found == null) {
                        found = result;
                        string defName;
                        if (ChannelNames == null || !ChannelNames.TryGetValue((int)result.Channel, out defName)) {
                            defName = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Channel} {result.Channel + 1}";
                        }
                        found.Name = defName;
                        ClassifierResult.Add(found);
                    }
                    else {
                        found.Result = result.Result;
                    }
                }
                ClassifierResult.SortCollection();
                if (oldCount == 0) {
                    if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.AutoExpand) {
                        bar.IsMaximized = true;
                    }
                }
                if (ClassifierResult.Count == 0) {
                    notFoundNew.Visibility = Visibility.Visible;
                }
                else {
                    notFoundNew.Visibility = Visibility.Collapsed;
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Measures the time since the last expert analysis or reset. Clear, ResetForPhaseShift and
        /// Analize restart it.
        /// </summary>
        private readonly Stopwatch _pdExtertStopwatch = new Stopwatch();
        /// <summary>
        /// Set by Analize and checked by Animate before starting another analysis thread.
        /// </summary>
        private bool _isAnalisisRunning;
        /// <summary>
        /// Runs on its own thread with the main channel's data and the frame descriptor in an
        /// object array. Under _lock it returns on bad input and fades all defects when the
        /// channel's buffer holds no pulses. It skips the run when less than PDEXPERTINTERVAL
        /// seconds have passed since the last one. Otherwise the non-blocked pulses go through a
        /// transfer matrix to the shared analyser, and the descriptions are posted to
        /// SyncAnalisisResult.
        /// </summary>
        private void Analize(object state) {
            _isAnalisisRunning = true;
            lock (_lock) {
                try {
                    object[] data = state as object[];
                    if (data == null) {
                        return;
                    }
                    MonitorData mdata = data[0] as MonitorData;
                    if (mdata == null) {
                        return;
                    }
                    MonitorDataDescriptor descriptor = data[1] as MonitorDataDescriptor;
                    if (descriptor == null) {
                        return;
                    }
                    // The number of buffered elements sets both the measure length and the period.
                    // For example, 10 elements with SinCount 50 give a period of 500.
                    var lenght = _buffer.ElementCont(mdata.Channel);
                    if (_buffer.PulseCont(mdata.Channel) <= 0) {
                        DisableAllDefects();
                        return;
                    }
                    // прошло ли достаточно времени с прошлого анализа?
                    if (_pdExtertStopwatch.Elapsed.TotalSeconds <= PDEXPERTINTERVAL) {
                        return;
                    }
                    // This finally restarts the stopwatch after every attempt past the interval
                    // check, so an empty or failing run still waits a full interval before the
                    // next one.
                    try {

                        var collection = new PdChannelCollection<IComplexPulse>();
                        collection.Period = lenght * mdata.SinCount;
                        var channel = new PdChannel<IComplexPulse>(0, collection) {
                            IsHF = !mdata.IsUHF,
                            IsEnabled = true,
                            MeasureLength = lenght,
                            RatedVoltage = (float)mdata.RatedVoltage,
                            Sens = (float)mdata.Sens,
                        };
                        collection.Add(0, channel);
                        var dataPulses = _buffer[mdata.Channel];
                        var pulses = dataPulses.Where(p => !p.IsBlocked).ToArray();
                        if (pulses.Length == 0) {
                            return;
                        }
                        var transferMatrix = PrepareTransferMatrix(pulses, descriptor, mdata, lenght);
                        var pdDomain = expert.ConvertTransferMatrix(transferMatrix, channel);
                        if (pdDomain == null) {
                            return;
                        }
                        pdDomain.DefectDescription.AddRange(expert.Analize(pdDomain, _pdExpertSettings, false, ExpertUsage.All));
                        var result = new PdExpertResult(_pdExpertSettings);
                        result.AddDomain(0, pdDomain);

                        var description = result.GetResultDescription(true);
                        if (description.Any()) {
                            this.Dispatcher.BeginInvoke(new Action<IEnumerable<ResultDescription>>(SyncAnalisisResult), description);
                        }
                        else {
                            DisableAllDefects();
                        }
                    }
                    finally {
                        _pdExtertStopwatch.Restart();
                    }
                }
                catch (Exception e) {
                    OutDebugMessage(e);
                }
                finally {
                    _isAnalisisRunning = false;
                }
            }
        }

        /// <summary>
        /// Builds a 256 by 64 histogram of the pulses. In the first pass the variable named max
        /// ends up holding the smallest amplitude and min the largest, and they are stored as Min
        /// and Max. Each pulse's phase, taken from the descriptor for this channel, is scaled from
        /// 0..360 to a rounded column index up to 255. Its amplitude is scaled from that
        /// smallest..largest range to a truncated row index up to 63.
        /// </summary>
        private TransferMatrix PrepareTransferMatrix(BriefPulse[] pulses, MonitorDataDescriptor descriptor, MonitorData data, double lenght) {
            if (pulses.Length == 0) {
                return null;
            }
            double max = double.MaxValue;
            double min = double.MinValue;
            var transferMatrix = new TransferMatrix();
            for (int i = 0; i < pulses.Length; i++) {
                max = Math.Min(max, pulses[i].ActualAmplitude);
                min = Math.Max(min, pulses[i].ActualAmplitude);
            }
            transferMatrix.Min = max;
            transferMatrix.Max = min;
            transferMatrix.IsHf = !data.IsUHF;
            transferMatrix.Source = null;
            transferMatrix.Matrix = new uint[256, 64];
            for (int i = 0; i < pulses.Length; i++) {
                int cp = (int)Math.Round(PDMatrix.Scale(descriptor.GetPhase(pulses[i].Phase, data), 0d, 360d, 0d, 255d));
                int camp = (int)PDMatrix.Scale(pulses[i].ActualAmplitude, max, min, 0d, 63d);
                transferMatrix.Matrix[cp, camp]++;
            }
            // Filter is applied only when IsHf is false, that is for UHF data.
            if (!transferMatrix.IsHf) {
                transferMatrix.Filter();
            }
            // Source stays null while the matrix is built and is then set to a device matrix
            // carrying length, rated voltage, sensitivity and frequency for the analyser.
            transferMatrix.Source = new DevicePdMatrix(null) { MeasurementLenght = lenght, RatedVoltage = data.RatedVoltage, Sens = data.Sens, Freq = descriptor.Freq };
            return transferMatrix;
        }

        /// <summary>
        /// Posted to the UI thread, because Analize calls it from its own thread. Every shown
        /// defect gets power 0, opacity 0.4 and one more Count, and stays in the list.
        /// </summary>
        private void DisableAllDefects() {
            this.Dispatcher.BeginInvoke(new Action(() => {
                foreach (var item in _defects) {
                    try {
                        item.Power = 0;
                        item.Opacity = 0.4;
                        item.Count++;
                    }
                    catch {

                    }
                }
            }));
        }


        /// <summary>
        /// Runs on the UI thread with the analyser's descriptions. Defects whose id no longer
        /// appears fade in the same way as DisableAllDefects. For each id that does appear, the
        /// entry with the highest PowerAbs sets the power, clamped to 0..100 with NaN turned to 0,
        /// so 130 becomes 100. It also sets full opacity. Unknown ids are added as new items.
        /// </summary>
        private void SyncAnalisisResult(IEnumerable<ResultDescription> description) {
            try {
                bool old = _defects.Count == 0;
                defectList.Visibility = Visibility.Visible;
                var ids = description.Select(d => d.Defect.Id).Distinct();
                foreach (var d in _defects.Where(d => !ids.Contains(d.Id))) {
                    d.Power = 0;
                    d.Opacity = 0.4;
                    d.Count++;
                }
                foreach (var group in description.GroupBy(i => i.Defect.Id)) {
                    var max = group.OrderByDescending(i => i.PowerAbs).FirstOrDefault();
                    if (max != null) {
                        var found = _defects.FirstOrDefault(i => i.Id == max.Defect.Id);
                        if (found == null) {
                            found = new DefectItem {
                                Id = max.Defect.Id,
                                Name = max.Defect.Name
                            };
                            _defects.Add(found);
                        }
                        found.Power = Math.Min(Math.Max(max.PowerAbs, 0), 100);
                        if (Double.IsNaN(found.Power) || Double.IsInfinity(found.Power)) {
                            found.Power = 0;
                        }
                        found.Opacity = 1;
                    }
                }
                // RuntimeTrend items created for new defects get the current trend length here,
                // because KeepTrend reaches only the children that existed when it was set.
                foreach (RuntimeTrend item in this.defectList.FindVisualChildren<RuntimeTrend>()) {
                    item.MaxKeepSeconds = TimeSpan.FromMinutes(_keepTrend).TotalSeconds;
                }
                // The panel is maximised only on the first results after the list was empty, and
                // only when AutoExpand is set.
                if (old) {
                    if (JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.AutoExpand) {
                        bar.IsMaximized = true;
                    }
                }
            }
            catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        private readonly ObservableCollection<DefectItem> _defects = new ObservableCollection<DefectItem>();

        private void OutDebugMessage(Exception exc) {
        }

        /// <summary>
        /// Reads every private instance field through reflection and returns the name of the first
        /// one that holds the given object, compared by reference, or null when none does.
        /// </summary>
        public string GetName(DependencyObject column) {
            return GetType().
                GetFields(BindingFlags.NonPublic | BindingFlags.Instance).
                Select(@field => new { field, fieldValue = @field.GetValue(this) }).
                Where(a => a.fieldValue == column).
                Select(a => a.field.Name).FirstOrDefault();
        }

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Marks the control disposed, stops the record timer, empties the buffer and disposes the
        /// overview. It then disposes both views after detaching their camera handlers, unregisters
        /// and drops the named views, and clears twoGrid. After this AllChennels yields nothing and
        /// channel3d0 and channel3d1 are null.
        /// </summary>
        public void Dispose() {
            try {
                IsDisposed = true;
                _recTimer.Tick -= _recTimer_Tick;
                _recTimer.Stop();
                _buffer.Clear();
                small.Dispose();
                foreach (Channel3DAnimated item in this.AllChennels) {
                    item.CameraChanged -= channel3d_CameraChanged;
                    item.Dispose();
                }
                this.UnregisterName("channel3d0");
                channel3d0 = null;
                this.UnregisterName("channel3d1");
                channel3d1 = null;
                twoGrid.Children.Clear();
            }
            catch {
            }
        }

        /// <summary>
        /// Closing and reopening makes the popup show even when it is already open. The calibration
        /// entry is visible only when the reader supports calibration.
        /// </summary>
        private void settings_Click(object sender, RoutedEventArgs e) {
            popup.IsOpen = false;
            popup.IsOpen = true;
            calibration.Visibility = _reader is IMonitoringDataReaderCalibration ? Visibility.Visible : Visibility.Collapsed;
        }

        private void start_Click(object sender, RoutedEventArgs e) {
            try {
                // Resuming from pause calls IncreaseLife on the buffer with the pause length,
                // capped at one hour. A 20-minute pause passes 20 minutes, and a 3-hour pause
                // passes 1 hour. The host is told to start again only in playback.
                if (IsPaused && !_isStopped) {
                    var span = DateTime.Now - _pauseTime;
                    if (span.TotalHours > 1) {
                        _buffer.IncreaseLife(TimeSpan.FromHours(1));
                    }
                    else {
                        _buffer.IncreaseLife(span);
                    }

                    IsPaused = false;
                    SetButtonState(RuntimeAction.Start);
                    if (_isPlayback) {
                        OnActionNeeded(RuntimeAction.Start);
                    }
                }
                else {
                    // After a stop, or when not paused, this is a fresh start: all data is cleared
                    // before the host is told to start.
                    Start();
                    OnActionNeeded(RuntimeAction.Start);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Resetting _groupSettings makes the next frame rebuild the group list. Clear also
        /// restarts the expert stopwatch.
        /// </summary>
        public void Start() {
            _groupSettings = null;
            Clear();
            IsPaused = false;
            _isStopped = false;
        }

        bool _isStopped = false;
        public bool IsStopped {
            get {
                return _isStopped;
            }
        }

        private bool _isPaused = false;
        public bool IsPaused {
            get {
                return _isPaused;
            }
            // Raises no notification. It pushes the flag to both views, which must still exist.
            set {
                _isPaused = value;
                channel3d0.IsPaused = value;
                channel3d1.IsPaused = value;
            }
        }
        /// <summary>
        /// Stamped on every pause toggle; start_Click uses it to measure the pause length.
        /// </summary>
        private DateTime _pauseTime = DateTime.Now;

        private void pause_Click(object sender, RoutedEventArgs e) {
            ForceClickPause();
        }

        /// <summary>
        /// Toggles the pause flag and reports Pause to the host. OnActionNeeded applies the Pause
        /// button state whichever way the flag flipped. The finally block records the toggle time
        /// even if the report throws.
        /// </summary>
        public void ForceClickPause() {
            try {
                IsPaused = !IsPaused;
                OnActionNeeded(RuntimeAction.Pause);
            }
            catch {
            }
            finally {
                _pauseTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Stop is a pause with the stopped flag set, so the next start_Click does a full Start
        /// instead of resuming.
        /// </summary>
        private void stop_Click(object sender, RoutedEventArgs e) {
            try {
                IsPaused = true;
                _isStopped = true;
                OnActionNeeded(RuntimeAction.Stop);
            }
            catch {
            }
        }

        /// <summary>
        /// Start enables stop and pause; Stop leaves only start enabled; Pause enables stop and
        /// start. Any other action leaves the buttons unchanged.
        /// </summary>
        public void SetButtonState(RuntimeAction action) {
            switch (action) {
                case RuntimeAction.Start:
                    SetButtonState(new[] { stop, pause }, start);
                    break;
                case RuntimeAction.Stop:
                    SetButtonState(new[] { start }, stop, pause);
                    break;
                case RuntimeAction.Pause:
                    SetButtonState(new[] { stop, start }, pause);
                    break;
            }
        }

        /// <summary>
        /// Disabled buttons are also faded to opacity 0.35.
        /// </summary>
        private void SetButtonState(Button[] on, params Button[] off) {
            foreach (var item in on) {
                item.Opacity = 1;
                item.IsEnabled = true;
            }
            foreach (var item in off) {
                item.IsEnabled = false;
                item.Opacity = 0.35;
            }
        }

        public event ActionNeededEventHandler ActionNeeded;
        /// <summary>
        /// Button states are updated before the host handles the event.
        /// </summary>
        private void OnActionNeeded(RuntimeAction e) {
            SetButtonState(e);
            ActionNeeded?.Invoke(this, e);
        }

        private void gain_Click(object sender, RoutedEventArgs e) {
            popupGain.IsOpen = false;
            popupGain.IsOpen = true;
        }

        public event ChannelNeededEventHandler ChannelNeeded;
        internal void OnChannelNeeded(int channel, bool additional) {
            ChannelNeeded?.Invoke(this, channel, additional);
        }

        private void this_Loaded(object sender, RoutedEventArgs e) {
            try {
                // Keeps the defect panel collapsed when the control loads with no defects.
                if (_defects.Count == 0) {
                    bar.IsMaximized = false;
                }
            }
            catch {

            }
        }

        /// <summary>
        /// Copies the moved view's camera to the other view and saves it as XML. Handlers are
        /// detached from every view first, so setting Camera on the other view does not come back
        /// into this handler. The finally block reattaches them all, even after an error.
        /// </summary>
        private void channel3d_CameraChanged(object sender, ProjectionCamera camera) {
            try {
                Channel3DAnimated chennel3d = sender as Channel3DAnimated;
                if (chennel3d != null) {
                    foreach (Channel3DAnimated item in AllChennels) {
                        item.CameraChanged -= channel3d_CameraChanged;
                        if (item == chennel3d) {
                            continue;
                        }
                        item.Camera = chennel3d.Camera.Clone();
                    }
                    JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.CameraInDynamic = CameraInfo.ToXml(chennel3d.Camera);
                }
            }
            catch (Exception exc) {
                OutDebugMessage(exc);
            }
            finally {
                foreach (Channel3DAnimated item in AllChennels) {
                    item.CameraChanged += channel3d_CameraChanged;
                }
            }
        }

        private void this_KeyDown(object sender, KeyEventArgs e) {
            try {
                // Space resets the scales, as the refresh button does.
                if (e.Key == Key.Space) {
                    ResetScale();
                }
            }
            catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Clears the classifier results and the frame buffer, sets both views' MaxAmp to view 0's
        /// MinAmp and resets their scales.
        /// </summary>
        private void ResetScale()
        {
            ClassifierResult.Clear();
            _buffer.Clear();
            channel3d0.MaxAmp = channel3d0.MinAmp;
            channel3d1.MaxAmp = channel3d0.MinAmp;
            channel3d0.ResetScale();
            channel3d1.ResetScale();
        }

        /// <summary>
        /// Clears the 3D data, the buffer and the defect list but keeps the trend, and restarts the
        /// stopwatch so the analysis waits a full interval on the new data.
        /// </summary>
        public void ResetForPhaseShift() {
            try {
                _pdExtertStopwatch.Restart();
                defectList.Visibility = Visibility.Collapsed;
                foreach (Channel3DAnimated item in AllChennels) {
                    item.ClearPrpd();
                }
                _buffer.Clear();
                _defects.Clear();
            }
            catch {

            }
        }

        /// <summary>
        /// Does a full Clear and then the same scale reset as ResetScale. Unlike ResetScale, it
        /// keeps ClassifierResult.
        /// </summary>
        public void ResetAndClear() {
            try {
                Clear();
                channel3d0.MaxAmp = channel3d0.MinAmp;
                channel3d1.MaxAmp = channel3d0.MinAmp;
                channel3d0.ResetScale();
                channel3d1.ResetScale();
            }
            catch {
            }
        }

        /// <summary>
        /// A negative step zooms in; each click moves both views by 0.2 in opposite directions for
        /// in and out.
        /// </summary>
        private void zoomIn_Click(object sender, RoutedEventArgs e) {
            try {
                if (channel3d0 != null) {
                    channel3d0.Zoom(-0.2);
                }
                if (channel3d1 != null) {
                    channel3d1.Zoom(-0.2);
                }
            }
            catch {

            }
        }

        private void zoomOut_Click(object sender, RoutedEventArgs e) {
            try {
                if (channel3d0 != null) {
                    channel3d0.Zoom(0.2);
                }
                if (channel3d1 != null) {
                    channel3d1.Zoom(0.2);
                }
            }
            catch {

            }
        }

        private void colorControl_ScaleChanged(object sender, ColorScaleChangedEventArgs e) {
            try {
                // Copies the amplitude maxima chosen in the colour control into both views
                // whenever its scale changes.
                channel3d0.FixedMaxAmp = colorControl.RFixedMaxAmp;
                channel3d0.FixedMaxAmpUhf = colorControl.RFixedMaxAmpUhf;
                channel3d1.FixedMaxAmp = colorControl.RFixedMaxAmp;
                channel3d1.FixedMaxAmpUhf = colorControl.RFixedMaxAmpUhf;
            }
            catch {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller in this class passes nameof explicitly, so CallerMemberName is only a
        /// default.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        bool _isRec;
        public bool IsRec {
            get {
                return _isRec;
            }
            set {
                _isRec = value;
                OnPropertyChanged(nameof(IsRec));
            }
        }

        /// <summary>
        /// Blinks the record button by swapping its opacity between 1 and 0.2 each second. It shows
        /// _recOffset plus the time since _recStarted, truncated to whole seconds, so 75.6 seconds
        /// show as 00:01:15.
        /// </summary>
        private void _recTimer_Tick(object sender, EventArgs e) {
            try {
                if (!_isRec) {
                    return;
                }
                if (rec.Opacity == 1) {
                    rec.Opacity = 0.2;
                }
                else {
                    rec.Opacity = 1.0;
                }
                if (_recStarted != null) {
                    var span = TimeSpan.FromSeconds((int)(_recOffset + (DateTime.Now - _recStarted.Value)).TotalSeconds);
                    recSpan.Text = span.ToString();
                }
            }
            catch {
            }
        }

        /// <summary>
        /// _recStarted is set only while recording. _recOffset gathers finished spans and is reset
        /// when a new recording starts.
        /// </summary>
        DateTime? _recStarted = null;
        TimeSpan _recOffset = TimeSpan.FromSeconds(0);

        private void rec_Click(object sender, RoutedEventArgs e) {
            RecClick();
        }

        /// <summary>
        /// Starting resets the offset, so every recording counts from zero. Stopping adds the
        /// running span to the offset and clears the start time. The timer and button opacity then
        /// follow the new state, and IsRecChanged is raised last.
        /// </summary>
        public void RecClick() {
            try {
                IsRec = !_isRec;
                if (IsRec) {
                    _recOffset = TimeSpan.FromSeconds(0);
                    _recStarted = DateTime.Now;
                }
                else {
                    if (_recStarted != null) {
                        _recOffset += DateTime.Now - _recStarted.Value;
                        _recStarted = null;
                    }
                }
                if (_isRec) {
                    _recTimer.Start();
                    rec.Opacity = 0.2;
                }
                else {
                    _recTimer.Stop();
                    rec.Opacity = 1.0;
                }
                OnIsRecChanged();
            }
            catch {

            }
        }

        public event EventHandler IsRecChanged;
        protected virtual void OnIsRecChanged() {
            IsRecChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Distinct small overviews touched during one gesture, in touch order.
        /// </summary>
        readonly List<SmallPrpd> _dragSmall = new List<SmallPrpd>();

        /// <summary>
        /// Adds each distinct SmallPrpd under a touch point and marks the event handled. Touches
        /// outside any overview are ignored.
        /// </summary>
        private void small_TouchDown(object sender, TouchEventArgs e) {
            try {
                var small = FindSmallPrpd(e);
                if (small == null) {
                    return;
                }
                else {
                    if (!_dragSmall.Contains(small)) {
                        _dragSmall.Add(small);
                    }
                }
                e.Handled = true;
            }
            catch {
            }
        }

        /// <summary>
        /// The first finger lifted ends the gesture. One touched overview selects the main channel.
        /// Two or more select the first as main and the second as additional, and the rest are
        /// ignored. The list is always emptied.
        /// </summary>
        private void small_TouchUp(object sender, TouchEventArgs e) {
            try {
                if (_dragSmall.Count == 0) {
                    return;
                }

                if (_dragSmall.Count == 1) {
                    OnChannelNeeded((int)_dragSmall[0].Channel, false);
                    return;
                }
                if (_dragSmall.Count > 1) {
                    OnChannelNeeded((int)_dragSmall[0].Channel, false);
                    OnChannelNeeded((int)_dragSmall[1].Channel, true);
                    return;
                }
            }
            catch {
            }
            finally {
                _dragSmall.Clear();
            }
        }

        /// <summary>
        /// Starts from the element directly under the touch and walks up the visual tree to the
        /// enclosing SmallPrpd, or returns null.
        /// </summary>
        private static SmallPrpd FindSmallPrpd(TouchEventArgs e) {
            var dependency = e.TouchDevice.DirectlyOver as DependencyObject;
            if (dependency == null) {
                return null;
            }

            return dependency.FindVisualParent<SmallPrpd>();
        }

        /// <summary>
        /// Changing this slider or checkbox invalidates the drawn data, so both views and the
        /// overview scale are cleared.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            ClearPrpd();
        }

        private void sub_Checked(object sender, RoutedEventArgs e) {
            ClearPrpd();
        }

        /// <summary>
        /// Clears both views. It then resets the overview's minimum and maximum with true,
        /// recalculates its common scales, and resets with false afterwards.
        /// </summary>
        private void ClearPrpd() {
            try {
                channel3d0.ClearPrpd();
                channel3d1.ClearPrpd();
                small.ResetMinMax(true);
                small.UpdateCommonScale();
                small.UpdatePlotCommonScale();
                small.ResetMinMax(false);
            }
            catch {
            }
        }

        private void refreshScale_Click(object sender, RoutedEventArgs e) {
            try {
                ResetScale();
            }
            catch {
            }
        }

        /// <summary>
        /// Reopens the group popup and scrolls the current group into view.
        /// </summary>
        private void groupbutton_Click(object sender, RoutedEventArgs e) {
            popupGroup.IsOpen = false;
            popupGroup.IsOpen = true;
            if (groupList.SelectedItem != null) {
                groupList.ScrollIntoView(groupList.SelectedItem);
            }
        }

        /// <summary>
        /// CanChangeGroup blocks re-entry while a change runs and is restored in finally. Selecting
        /// the active group, which ProcessSelectedGroup does when it fills the list, returns
        /// without change. Errors are shown in a message box titled with the owning window's title.
        /// </summary>
        private async void groupList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!CanChangeGroup) {
                return;
            }
            try {
                CanChangeGroup = false;
                var model = groupList.SelectedItem as ChannelGroupViewModel;
                if (model != null) {
                    if (_groupSettings == null || _groupSettings.SelectedGroupId == model.Id) {
                        return;
                    }
                    popupGroup.IsOpen = false;
                    ResetAndClear();
                    await ChengeGroupAsync(model.Id);
                }
            }
            catch (Exception exc) {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally {
                CanChangeGroup = true;
            }
        }

        private bool _canChangeGroup = true;
        public bool CanChangeGroup {
            get {
                return _canChangeGroup;
            }
            set {
                _canChangeGroup = value;
                OnPropertyChanged(nameof(CanChangeGroup));
            }
        }

        /// <summary>
        /// Asks the reader to switch groups on a pool thread; the await resumes on the UI thread.
        /// It then records the new id and picks the group's lowest-numbered non-filter channel.
        /// Channel 0 is used when there is none or no group settings exist. Without group support
        /// nothing happens.
        /// </summary>
        private async Task ChengeGroupAsync(int id) {
            IMonitoringDataReader reader = _reader;
            IMonitoringDataReaderGroup groupReader = reader as IMonitoringDataReaderGroup;
            if (groupReader != null) {
                int selectedChannel = 0;
                await Task.Run(() =>
                {
                    // Меняем группу
                    groupReader.SetGroupId(id);
                });
                if (_groupSettings != null) {
                    _groupSettings.SelectedGroupId = id;
                    DataReaderGroup current;
                    if (_groupSettings.Groups.TryGetValue((ushort)id, out current)) {
                        var first = current.Channels.Values.OrderBy(c => c.Channel).Select(c => c).FirstOrDefault(c => !c.IsFilterChannel);
                        if (first != null) {
                            selectedChannel = (int)first.Channel;
                        }
                    }
                }
                SyncGroupSelection(selectedChannel);
            }
        }

        /// <summary>
        /// Resets the views before asking the host for the new group's channel, so no data from the
        /// old group remains.
        /// </summary>
        private void SyncGroupSelection(int channel) {
            try {
                ResetAndClear();
                OnChannelNeeded(channel, false);
            }
            catch (Exception exc) {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Takes the Q2 of the main channel's last buffered item as the current amplitude and
        /// passes the ratio of the entered amplitude to it. For example, 50 measured and 100
        /// entered give a factor of 2. The control stays disabled until CalibrationAsync finishes.
        /// </summary>
        private void calibration_Click(object sender, RoutedEventArgs e) {
            try {
                var reader = _reader as IMonitoringDataReaderCalibration;
                if (reader != null) {
                    var prevAmp = _buffer.GetLast(_lastChannel).Q2();
                    var calibrationWindow = new CalibrationWindow(prevAmp);
                    calibrationWindow.Owner = Window.GetWindow(this);
                    calibrationWindow.Title += " (" + channel3d0.Text + ")";
                    var dialog = calibrationWindow.ShowDialog();
                    if (dialog != null && dialog.Value) {
                        var value = calibrationWindow.Amplitude / prevAmp;
                        Task.Factory.StartNew(CalibrationAsync, value);
                        this.IsEnabled = false;
                    }
                }
            }
            catch (Exception exc) {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Runs on a pool thread. Errors are shown on the UI thread, and the finally block always
        /// enables the control again.
        /// </summary>
        private void CalibrationAsync(object state) {
            try {
                var reader = _reader as IMonitoringDataReaderCalibration;
                if (reader != null && state is double) {
                    var val = (double)state;
                    reader.Calibrate(val, _lastChannel);
                }
            }
            catch (Exception exc) {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
            finally {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.IsEnabled = true;
                }));
            }
        }

        private void freqTable_Click(object sender, RoutedEventArgs e) {
            try {
                // Closing and reopening makes the popup show even when it is already open.
                popupFreqTable.IsOpen = false;
                popupFreqTable.IsOpen = true;
            }
            catch (Exception exc) {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        internal OnlineTDRWindow TdrWindow {
            get;
            private set;
        }

        /// <summary>
        /// Only one TDR window is kept; a second click brings the open one forward. The window gets
        /// the reader, the shared buffer and the main channel name as they are at opening time.
        /// </summary>
        private void tdrOnline_Click(object sender, RoutedEventArgs e) {
            try {
                if (TdrWindow != null) {
                    TdrWindow.Activate();
                    return;
                }

                TdrWindow = new OnlineTDRWindow(_reader, _buffer, GetChannelName(_lastChannel, ChannelNames, false), true);
                TdrWindow.Owner = Window.GetWindow(this);
                TdrWindow.Closed += TdrWindow_Closed;
                TdrWindow.Show();
            }
            catch (Exception exc) {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Unhooks the handler and clears the reference, so the next click opens a new window.
        /// </summary>
        private void TdrWindow_Closed(object sender, EventArgs e) {
            if (TdrWindow != null) {
                try {
                    TdrWindow.Closed -= TdrWindow_Closed;
                }
                finally {
                    TdrWindow = null;
                }
            }
        }

        public event EventHandler CropNeeded;
        /// <summary>
        /// Only raises the event; CropNext and CanCrop are left for the host to read and set.
        /// </summary>
        private void crop_Click(object sender, RoutedEventArgs e) {
            CropNeeded?.Invoke(this, new EventArgs());
        }
    }
}
