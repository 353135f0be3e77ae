using JalvaRel.Data;
using JalvaRel.Data.Online;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Data.ViewModels;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using HelixToolkit.Wpf;
using netExtensionLib.Wpf;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Color = System.Drawing.Color;
using Colors = System.Windows.Media.Colors;
using DateTime = System.DateTime;
using Microsoft.Win32;
using netExtensionLib.net4.Wpf;
using System.Threading.Tasks;
using Brushes = System.Windows.Media.Brushes;
using Timer = System.Timers.Timer;

namespace JalvaRel.Server.Diagnostic.Charts
{
    // <summary>
    // Логика взаимодействия для Channel3DAnimated.xaml
    // </summary>
    public partial class Channel3DAnimated : UserControl, INotifyPropertyChanged, IDisposable, IPDControl, IChannelPhaseChanged
    {
        /// <summary>
        /// Lower bound of the UHF scale, both as the starting _uhfScaleBase and as the base used
        /// when a UhfSin preset from ScaleSettings is enabled.
        /// </summary>
        private const int MINUHF = -80;
        /// <summary>
        /// Starting value for MaxAmp, so HF bars and hit rows have a nonzero range before the first
        /// scale pass runs.
        /// </summary>
        private const double MAXY = 1;
        private double _currentAmpMax;
        private double _currentAmpMin;
        private bool _delayed;
        private bool _disablePdiCalcilation;
        /// <summary>
        /// While true, the next data-driven pass in SetupAmpScale takes the batch maximum outright;
        /// after that pass the scale can only grow. ItemsSourceChanged, Setup, Clear and ResetScale
        /// set it back to true.
        /// </summary>
        private bool _firstScale = true;
        private double? _fullLenght;
        /// <summary>
        /// _mx, _my and _mz are the 3D grid cell counts along period, amplitude and phase.
        /// DrawAsync overwrites them for live data according to the pulse count, and
        /// ItemsSourceChanged and Setup set them for offline data.
        /// </summary>
        private int _mx = 50;
        private int _my = 48;
        private int _mz = 256;
        private PRPDMode _mode;
        private double _pointSize;
        /// <summary>
        /// The 256-colour palette colours bitmap cells by hit count; the 24-colour palette colours
        /// 3D bars by amplitude, and its indices are also the keys of the Materials cache.
        /// </summary>
        private readonly OxyPalette _palette = PRPDControl.GetPalette(256);
        private readonly OxyPalette _paletteSmall = PRPDControl.GetPalette(24);
        private int _periodCount;

        /// <summary>
        /// Holds the live batches queued by Animate until TimerEvent drains them; every access
        /// takes _lock.
        /// </summary>
        private readonly PulseBuffer _buffer = new PulseBuffer();

        /// <summary>
        /// Period span of the horizontal axis; the TotalPeriods setter updates the axis labels when
        /// it changes.
        /// </summary>
        private double _totalPeriods = 50;
        private double _trimMax;
        private double _trimMin;
        private double _uhfMax;
        private double _uhfScaleBase = MINUHF;
        private bool _isOnline = true;
        private MeasurementType _measurementType = MeasurementType.NotSet;
        private readonly object _lock = new object();
        private bool _preferLogarithmicScale;
        private bool _shiftSurface;
        private TouchUtils _touchUtils = new TouchUtils();
        private bool _isPaused;
        private double _sens = 1;

        /// <summary>
        /// Redraw timer for live data. Animate sets its interval from the buffer depth, and
        /// TimerEvent stops it during each tick and starts it again only while buffered pulses
        /// remain.
        /// </summary>
        public readonly Timer _timer = new Timer();
        /// <summary>
        /// Fires every two seconds while live data keeps arriving, because Animate restarts it on
        /// each call; each tick redraws the hit bitmap without new pulses so that aged hits
        /// disappear.
        /// </summary>
        public readonly Timer _prpdCleaner = new Timer(2000);

        /// <summary>
        /// Age in seconds after which cell hits and Q02 samples are dropped from the bitmap and its
        /// marker calculation.
        /// </summary>
        private double _maxKeepSeconds = Settings.Default.KeepPrpdSec;
        /// <summary>
        /// Sensitivity of the last live channel, multiplied by 1000 in pC mode; used to turn preset
        /// maxima and Q02 input into the same units as the stored amplitudes.
        /// </summary>
        private double _hfSens = 1;
        /// <summary>
        /// Starts at int.MaxValue so the first part of the first multi-part descriptor always
        /// counts as a first part in Animate.
        /// </summary>
        private int currentPart = int.MaxValue;

        /// <summary>
        /// Builds the sine reference line and applies contrast colours; the control starts disabled
        /// and half transparent until data arrives.
        /// </summary>
        public Channel3DAnimated()
        {
            // Created only when PRPDControl.Contrast is set; otherwise the property stays null.
            InvertEffect = PRPDControl.Contrast ? new InvertEffect() : null;
            InitializeComponent();

            MinAmp = 0;
            MaxAmp = MAXY;
            // Enable reverses this disabled, half-transparent state when the first data is drawn.
            IsEnabled = false;
            Opacity = .5;

            _timer.Elapsed += _timer_Elapsed;
            _prpdCleaner.Elapsed += _prpdCleaner_Elapsed;

            // Each step adds one segment of the sine reference line at x = 0: y is the sine mapped
            // from [-1, 1] to [0, 1], and z runs from 1 down to 0 over 360 degrees. For i = 92 the
            // segment ends at z = 1 − 92/360 ≈ 0.744 and y = (sin 92° + 1)/2 ≈ 0.9997, and it
            // begins at 88 degrees.
            for (int i = 4; i < 364; i += 4)
            {
                var d1 = Scale(i, 0, 360, 0, 1);
                var i1 = Scale(Math.Sin(ToRad(i)), -1, 1, 0, 1);

                var d2 = Scale(i - 4, 0, 360, 0, 1);
                var i2 = Scale(Math.Sin(ToRad(i - 4)), -1, 1, 0, 1);

                this.sinLine.Points.Add(new Point3D(0, i1, 1 - d1));
                this.sinLine.Points.Add(new Point3D(0, i2, 1 - d2));
            }

            // In contrast mode the background turns black and every scale, billboard label and the
            // Q02 label turn white so they stay readable.
            if (PRPDControl.Contrast)
            {
                contrastGrid.Background = Brushes.Black;
                scale3d.TextColor = Brushes.White;
                scale3d.NumberColor = Brushes.White;
                scalePrpd.TextColor = Brushes.White;
                scalePrpd.NumberColor = Brushes.White;

                foreach (var i in mainElementContainer.Children.OfType<BillboardTextVisual3D>())
                    i.Foreground = Brushes.White;

                q02OnScale.Foreground = Brushes.White;
            }
        }

        public ShaderEffect InvertEffect { get; }

        /// <summary>
        /// Exposes _firstScale so callers can force the next scale pass to start again from the
        /// data.
        /// </summary>
        public bool FirstScale
        {
            get => _firstScale;
            set => _firstScale = value;
        }

        public MeasurementType MeasurementType
        {
            get => _measurementType;
            set => _measurementType = value;
        }

        public PdChannel<IComplexPulse> SourceChannel { get; set; }

        public double UhfMax
        {
            get => _uhfMax;
            set => _uhfMax = value;
        }

        public bool PreferLogarithmicScale
        {
            get => _preferLogarithmicScale;
            set => _preferLogarithmicScale = value;
        }


        /// <summary>
        /// A double tap restores the default camera, and the touch is then passed on to the base
        /// handler.
        /// </summary>
        protected override void OnTouchDown(TouchEventArgs e)
        {
            if (_touchUtils.IsDoubleTap(this, e))
                ResetCamera();
            base.OnTouchDown(e);
        }

        public RuntimeScaleSettings ScaleSettings { get; set; }

        /// <summary>
        /// A middle-button double click restores the default camera and marks the event handled so
        /// the viewport's own handling does not also act on it.
        /// </summary>
        private void viewport_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle && e.ClickCount > 1)
            {
                ResetCamera();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets a fixed orthographic view looking at the unit cube from one corner and notifies
        /// CameraChanged listeners; any exception is swallowed, so the view may stay unchanged.
        /// </summary>
        private void ResetCamera()
        {
            try
            {
                Camera = new OrthographicCamera
                {
                    Position = new Point3D(2.7, 1.7, 2.1),
                    LookDirection = new Vector3D(-2.3, -1.05, -1.5),
                    UpDirection = new Vector3D(0, 1, 0)
                };
                OnCameraChanged(Camera);
            }
            catch
            {
            }
        }

        public double Sens
        {
            get => _sens;
            set => _sens = value;
        }

        [field: NonSerialized]
        public event EventHandler Done;

        /// <summary>
        /// Raised from the finally block of ItemsSourceChanged, so listeners hear it even when
        /// loading failed or found no pulses.
        /// </summary>
        protected virtual void OnDone()
        {
            Done?.Invoke(this, new EventArgs());
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Delayed
        {
            get => _delayed;
            set => _delayed = value;
        }

        public bool DisablePdiCalcilation
        {
            get => _disablePdiCalcilation;
            set => _disablePdiCalcilation = value;
        }

        public bool IsUHf { get; set; }

        /// <summary>
        /// Backed by ItemsSourceProperty; every assignment runs ItemsSourceChanged, which rebuilds
        /// both views from the new pulses.
        /// </summary>
        public object ItemsSource
        {
            get => (IEnumerable<IComplexPulse>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Max and Min are the shared bounds that SetupAmpScale copies in unchanged when
        /// IsCommonScale is set.
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// MaxAmp and MinAmp are the HF scale bounds that DrawAsync, DrawPrpd and SyncPrpd read;
        /// SetupAmpScale writes them.
        /// </summary>
        public double MaxAmp { get; set; }
        public double MaxCount { get; set; }

        public double MinCount { get; set; }

        public double Min { get; set; }

        public double MinAmp { get; set; }

        public PRPDMode Mode
        {
            get => _mode;
            set => _mode = value;
        }

        public int Mx
        {
            get => _mx;
            set => _mx = value;
        }

        public int My
        {
            get => _my;
            set => _my = value;
        }

        public int Mz
        {
            get => _mz;
            set => _mz = value;
        }

        public double PointSize
        {
            get => _pointSize;
            set => _pointSize = value;
        }

        public double MaxKeepSeconds
        {
            get => _maxKeepSeconds;
            set => _maxKeepSeconds = value;
        }

        public string Footer
        {
            get => (string)GetValue(FooterProperty);
            set => SetValue(FooterProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Values are compared after rounding to one decimal, so 50.02 after 50 leaves the labels
        /// alone. The label update goes through the dispatcher because DrawAsync assigns this
        /// property from a worker thread.
        /// </summary>
        public double TotalPeriods
        {
            get => _totalPeriods;
            set
            {
                if (Math.Round(value, 1) == Math.Round(_totalPeriods, 1))
                    return;

                _totalPeriods = value;

                Dispatcher.BeginInvoke(new Action(SetPeriodText));
            }
        }

        public double UhfScaleBase
        {
            get => _uhfScaleBase;
            set => _uhfScaleBase = value;
        }

        /// <summary>
        /// Drops every queued live batch under _lock and leaves the drawn views and the hit matrix
        /// as they are.
        /// </summary>
        public void ClearBuffer()
        {
            lock (_lock)
                _buffer.ClearAll();
        }

        /// <summary>
        /// Registered with a change callback, so each new ItemsSource value reaches the instance
        /// method ItemsSourceChanged.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty
            = DependencyProperty.Register(nameof(ItemsSource),
                                          typeof(object),
                                          typeof(Channel3DAnimated),
                                          new FrameworkPropertyMetadata(null, ItemsSourceChanged));

        public static readonly DependencyProperty FooterProperty =
            DependencyProperty.Register("Footer", typeof(string),
                                        typeof(Channel3DAnimated),
                                        new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string),
                                        typeof(Channel3DAnimated),
                                        new FrameworkPropertyMetadata("~"));

        /// <summary>
        /// Live entry point: picks the channel with the given number, turns its unblocked pulses
        /// into Input3D items in display units and passes them on. Nothing happens when the
        /// descriptor has no data, the control is hidden, the channel is missing or not ready, or
        /// it has no pulses.
        /// </summary>
        public void Animate(MonitorDataDescriptor data, int channelNumber)
        {
            if (data.Data == null || !IsVisible)
                return;

            _freq = data.Freq;

            var channel = data.Data.FirstOrDefault(i => i.Channel == channelNumber);

            if (channel == null)
                return;

            if (!channel.IsReady || channel.Pulses.Count <= 0)
                return;

            var t = channel.MeasurementType;

            // A channel without a measurement type is treated as UhfSin or HfSin according to its
            // IsUHF flag.
            if (t == MeasurementType.NotSet)
                t = channel.IsUHF ? MeasurementType.UhfSin : MeasurementType.HfSin;

            if (_measurementType != t)
                _measurementType = t;

            // Restarting here keeps the two-second aging redraw alive only while live calls keep
            // arriving.
            _prpdCleaner.Stop();
            _prpdCleaner.Start();


            IsUHf = channel.IsUHF;

            // Only a UhfSin channel with a negative scale base forces the UHF lower bound; any
            // other channel clears the forced value.
            if (IsUHf && channel.ScaleBase < 0 && channel.MeasurementType == MeasurementType.UhfSin)
                ForceUHFScale = channel.ScaleBase;

            else
                ForceUHFScale = null;

            // HF amplitudes are multiplied by the channel sensitivity in nC mode, and pC mode
            // multiplies by another 1000, which also applies to _hfSens. With Sens 2 in nC and pC
            // modes the factor is 2000; in pC mode alone it is 1000.
            double factor = 1;

            if (!IsUHf && IsAmplitudeInNc)
                factor = channel.Sens;

            _hfSens = channel.Sens;

            if (IsAmplitudeInPc && !channel.IsUHF)
            {
                factor *= 1000;
                _hfSens *= 1000;
            }

            // The period span passed on is the descriptor frequency with a floor of 10: 50 gives
            // 50 periods, and 0 gives 10.
            Animate(
                    channel
                        .Pulses
                        .Where(p => !p.IsBlocked)
                        .Select(p =>
                                new Input3D
                                {
                                    Amp = (float)(p.ActualAmplitude * factor),
                                    Phase = (float)data.GetPhase(p.Phase, channel),
                                    Period = p.SinCount
                                }).ToArray(), Math.Max(data.Freq, 10), null, data);
        }

        public object Device { get; set; }

        /// <summary>
        /// Queues one batch of live pulses and drives redrawing. The scale pass runs on a separate
        /// background thread so this caller is not held up, then the batch is shifted and stored
        /// under _lock, and the redraw timer is tuned to the buffer depth.
        /// </summary>
        public void Animate(IEnumerable<Input3D> data, double maxPeriods, double? pdi, MonitorDataDescriptor allData)
        {
            try
            {
                Enable();

                if (pdi.HasValue)
                {
                    var s = Tools.Properties.Resources.MWT;

                    if (IsUHf)
                        s = Tools.Properties.Resources.MKWT;
                }

                // A new scale thread starts only when there are pulses, the control is not paused
                // and no scale pass is marked running; otherwise this batch does not change the
                // scale.
                if (data.Any() && !_isPaused && !_isScaleSetupRunning)
                {
                    new Thread(SetupAmpScaleAsync)
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.BelowNormal
                    }.Start(data);
                }

                lock (_lock)
                {
                    // A batch starts a new sequence when the descriptor is not split, or when its
                    // part number is lower than the previous one, meaning numbering started over.
                    var firstPart = allData.Divider <= 1 || (allData.Divider > 1 && allData.NumOfPart < currentPart);

                    // Parts of a split descriptor are laid side by side on the period axis. With
                    // maxPeriods 50, Divider 3 and NumOfPart 2, every period is shifted by 50/3 ×
                    // 2 ≈ 33.3.
                    if (allData.Divider > 2) // только при числе файлов более 2 - типичный случай от устройства данные - 3 файла
                    {
                        var delta = (float)(maxPeriods / allData.Divider * allData.NumOfPart);

                        foreach (var i in data)
                            i.Period += delta;
                    }

                    currentPart = allData.NumOfPart;
                    _buffer.Add(data, maxPeriods, firstPart);
                }

                // Deeper buffers redraw faster: up to two batches gives 40, three or four gives
                // 35, more gives 25, and the factor 1.75 turns these into 70, 61 and 43 ms.
                var interval = 50;

                if (_buffer.Count > 2 && _buffer.Count <= 4)
                    interval = 35;
                else if (_buffer.Count > 4)
                    interval = 25;
                else
                    interval = 40;

                interval = (int)(interval * 1.75);

                if (interval != _timer.Interval)
                    _timer.Interval = interval;

                // When the timer is idle and more than one batch is waiting, the first tick runs
                // at once on this thread instead of waiting for an interval.
                if (!_timer.Enabled && _buffer.Count > 1)
                    TimerEvent();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the first call changes anything; it undoes the disabled, half-transparent state set
        /// in the constructor.
        /// </summary>
        private void Enable()
        {
            if (!IsEnabled)
            {
                Opacity = 1;
                IsEnabled = true;
            }
        }

        /// <summary>
        /// The tick handler is detached first so no further redraw starts. The locks are taken in
        /// the same order as in Clear, _prpdLock and then _lock, before the timers and the 3D
        /// children are released.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _timer.Elapsed -= _timer_Elapsed;

                lock (_prpdLock)
                {
                    lock (_lock)
                    {
                        _prpdCleaner.Dispose();
                        _timer.Dispose();
                        viewport.Children.Clear();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Has no effect while the viewport has no camera controller.
        /// </summary>
        public void Zoom(double value)
        {
            viewport.CameraController?.Zoom(value);
        }

        /// <summary>
        /// Only a real change moves the planes and labels, and that work is posted to the UI thread
        /// because DrawAsync sets this property from a worker thread.
        /// </summary>
        public bool ShiftSurface
        {
            get => _shiftSurface;
            set
            {
                if (_shiftSurface == value)
                    return;

                _shiftSurface = value;
                Dispatcher.BeginInvoke(new Action(ShiftSurfaceSync));
            }
        }

        /// <summary>
        /// UHF bars stand on the floor, so the reference planes move to y = 0; HF bars grow both
        /// ways from the middle, so the planes sit at y = 0.5. The period labels follow each plane,
        /// 0.05 below it.
        /// </summary>
        private void ShiftSurfaceSync()
        {
            try
            {

                var shift = _shiftSurface ? 0d : 0.5;

                ShiftLine(surfBlue, shift);
                ShiftLine(surfGray, shift);

                ShiftBilboard(s1, shift);
                ShiftBilboard(s3, shift);
                ShiftBilboard(s5, shift);
                ShiftBilboard(s7, shift);
                ShiftBilboard(s9, shift);
                ShiftBilboard(s10, shift);
                ShiftBilboard(s12, shift);

                this.centerSurface.Center = new Point3D(0.5, shift, .5);
            }
            catch
            {

            }
        }

        private void ShiftBilboard(BillboardTextVisual3D text, double shift)
        {
            text.Position = new Point3D(text.Position.X, shift - .05, text.Position.Z);
        }

        /// <summary>
        /// The points are copied out before the collection is cleared, then re-added with only Y
        /// replaced.
        /// </summary>
        public void ShiftLine(LinesVisual3D line, double y)
        {
            var pointsCache = line.Points.ToArray();
            line.Points.Clear();

            foreach (var pt in pointsCache)
                line.Points.Add(new Point3D(pt.X, y, pt.Z));
        }

        public double ModelOpacity
        {
            get => _modelOpacity;
            set => _modelOpacity = value;
        }

        public bool IsPaused
        {
            get => _isPaused;
            set => _isPaused = value;
        }
        bool _is3dProcessing;

        /// <summary>
        /// A call that arrives while a mesh build is running is dropped rather than queued, so only
        /// the newest frames are drawn under load.
        /// </summary>
        public void Draw(IEnumerable<Input3D> pulses, double maxPeriods)
        {
            if (_is3dProcessing)
                return;

            Task.Factory.StartNew(DrawAsync, new Tuple<IEnumerable<Input3D>, double>(pulses, maxPeriods),
                                  TaskCreationOptions.PreferFairness);

            return;
        }

        double _modelOpacity = .5;
        private readonly object _lock3D = new object();

        /// <summary>
        /// Builds the 3D bars on a worker thread. Under _lock3D it chooses the grid resolution,
        /// marks one bar per occupied cell, groups the bars by colour into meshes, and replaces the
        /// model on the UI thread.
        /// </summary>
        private void DrawAsync(object state)
        {
            lock (_lock3D)
            {
                _is3dProcessing = true;

                try
                {
                    var t = (Tuple<IEnumerable<Input3D>, double>)state;
                    var pulses = t.Item1;
                    var maxPeriods = t.Item2;

                    // Live grids shrink as pulse counts grow: fewer than 500 real pulses give
                    // 128×48×256, more than 4000 give 32×16×128, and anything between gives
                    // 50×32×128. Offline data keeps the sizes set by ItemsSourceChanged or Setup.
                    if (_isOnline)
                    {
                        var cnt = pulses.Count(p => !p.IsVirtual);

                        if (cnt < 500)
                        {
                            _mx = 128;
                            _mz = 256;
                            _my = 48;
                        }
                        else if (cnt > 4000)
                        {
                            _mx = 32;
                            _my = 16;
                            _mz = 128;
                        }
                        else
                        {
                            _mx = 50;
                            _mz = 128;
                            _my = 32;
                        }
                    }

                    if (_isPaused)
                        return;

                    ShiftSurface = IsUHf;

                    var curMin = MinAmp;
                    var curMax = MaxAmp;

                    if (IsUHf)
                    {
                        curMin = _uhfScaleBase;
                        curMax = _uhfMax;
                    }

                    // The colour scale labels are rebuilt only when the bounds used for drawing
                    // differ from the last drawn ones.
                    if (_currentAmpMin != curMin || _currentAmpMax != curMax)
                    {
                        _currentAmpMin = curMin;
                        _currentAmpMax = curMax;

                        Dispatcher.BeginInvoke(new Action(SetAmpText));
                    }

                    TotalPeriods = maxPeriods;

                    GeometryModel3D model = null;

                    var meshes = new Dictionary<int, MeshBuilder>();

                    // Bar width along the period axis, never below 0.01; with _mx = 128 the width
                    // 1/128 ≈ 0.0078 is raised to 0.01.
                    var xSize = Math.Max(1d / _mx, 0.01);
                    const double j = 0.01;

                    if (pulses.Any(p => !p.IsVirtual))
                    {
                        var max = MaxAmp;
                        var min = MinAmp;

                        if (IsUHf)
                        {
                            min = _uhfScaleBase;
                            max = _uhfMax;
                        }

                        // Pulses are visited from the largest amplitude down, so the first pulse
                        // to claim a cell is the one drawn. For UHF the amplitude axis collapses
                        // to one slot, leaving a single bar per period and phase cell; for HF the
                        // amplitude index is part of the key, so bars at different heights can
                        // share a column.
                        var occupied = new bool[_mx, IsUHf ? 1 : _my, _mz];
                        int ty = 0;

                        MeshBuilder mesh = null;

                        // The top of the colour range can differ from the height range: a fixed
                        // maximum replaces it, and for HF outside nC mode the fixed value is
                        // divided by Sens to match amplitudes that were not multiplied by it. A
                        // fixed 10 with Sens 2 gives 5.
                        var am = max;

                        if (IsUHf && _fixedMaxAmpUhf.HasValue)
                            am = _fixedMaxAmpUhf.Value;

                        else if (!IsUHf && _fixedMaxAmp.HasValue)
                        {
                            am = _fixedMaxAmp.Value;

                            if (!_isAmplitudeInNc)
                                am /= Sens;
                        }

                        foreach (var p in pulses
                                           .OrderByDescending(p => p.Amp))
                        {
                            if (p.IsVirtual)
                                continue;

                            // Pulses past the period span are left out instead of being clamped
                            // onto the last column.
                            if (p.Period > maxPeriods)
                                continue;

                            // Grid indices come from the clamping Scale helper. With maxPeriods 50
                            // and _mx 50, period 25 maps to 24.5 and truncates to column 24.
                            var xx = (int)Scale(p.Period, 0, maxPeriods, 0, _mx - 1);
                            // HF uses the magnitude capped at max, so positive and negative pulses
                            // of equal size share an amplitude index.
                            var yy = IsUHf ? (int)Scale(p.Amp, min, max, 0, _my - 1) : (int)Scale(Math.Min(Math.Abs(p.Amp), max), min, max, 0, _my - 1);
                            var zz = (int)Scale(p.Phase, 0, 360, 0, _mz - 1);

                            ty = IsUHf ? 0 : yy;
                            if (occupied[xx, ty, zz])
                                continue;

                            occupied[xx, ty, zz] = true;

                            // The period position is inverted here and inverted again when the box
                            // is placed, so the bar's centre lands at xx/(_mx − 1).
                            var x = 1 - Scale(xx, 0, _mx - 1, 0, 1);

                            // Bar height uses the exact amplitude rather than the snapped grid
                            // index.
                            var y = IsUHf ? Scale(p.Amp, min, max, 0, 1) : Scale(Math.Abs(p.Amp), min, max, 0, 1);

                            var z = Scale(zz, 0, _mz - 1, 0, 1);

                            // The grid row is mapped back to an amplitude and then onto palette
                            // indices over [min, am]. With min 0, max 10, am 5 and _my 32, row 15
                            // gives about 4.84 and colour 22, while row 31 gives 10 and is clamped
                            // to colour 23.
                            var color = (int)Scale(Scale(yy, 0, _my - 1, min, max), min, am,
                                                   0, _paletteSmall.Colors.Count - 1);

                            // One MeshBuilder per colour index, so each colour becomes one
                            // GeometryModel3D with one shared material.
                            if (!meshes.TryGetValue(color, out mesh))
                            {
                                mesh = new MeshBuilder
                                {
                                    CreateNormals = false,
                                    CreateTextureCoordinates = false
                                };
                                meshes.Add(color, mesh);
                            }

                            // UHF bars rise from y = 0 with full height y. HF bars have height y/2
                            // and grow up from 0.5 for positive amplitudes or down from it
                            // otherwise. Upward boxes leave out the Left face and downward boxes
                            // leave out the Right face.
                            if (IsUHf)
                                mesh.AddBox(new Point3D(1 - x, y / 2, 1 - z), xSize, y, j,
                                            BoxFaces.Top | BoxFaces.Bottom | BoxFaces.Right | BoxFaces.Front | BoxFaces.Back);
                            else if (p.Amp > 0)
                                mesh.AddBox(new Point3D(1 - x, 0.5 + y / 4, 1 - z), xSize, y / 2, j,
                                            BoxFaces.Top | BoxFaces.Bottom | BoxFaces.Right | BoxFaces.Front | BoxFaces.Back);

                            else
                                mesh.AddBox(new Point3D(1 - x, 0.5 - y / 4, 1 - z), xSize, y / 2, j,
                                            BoxFaces.Top | BoxFaces.Bottom | BoxFaces.Left | BoxFaces.Front | BoxFaces.Back);
                        }

                        // The meshes are finished on this worker thread; only creating the models
                        // and assigning modelVisual.Content runs on the UI thread, through a
                        // blocking Invoke, so _lock3D stays held until the new scene is in place.
                        var geometries = new Dictionary<int, Geometry3D>();

                        foreach (var i in meshes)
                            geometries.Add(i.Key, i.Value.ToMesh(true));

                        Dispatcher.Invoke(new Action<Dictionary<int, Geometry3D>>(geometryMap =>
                        {
                            try
                            {
                                var model2 = new Model3DGroup();

                                foreach (var i in geometryMap)
                                {
                                    model = new GeometryModel3D() { Geometry = i.Value };
                                    model.Material = GetMaterial(i.Key);

                                    model2.Children.Add(model);
                                }

                                modelVisual.Content = model2;
                            }
                            catch
                            { }
                        }), geometries);
                    }
                }
                catch
                {
                }
                finally
                {
                    // Cleared in finally, so a paused early return or an exception does not keep
                    // later Draw calls blocked.
                    _is3dProcessing = false;
                }
            }
        }

        /// <summary>
        /// Caches one material per colour index; ModelOpacity is read only when the material for an
        /// index is first created.
        /// </summary>
        Dictionary<int, Material> Materials { get; } = new Dictionary<int, Material>();

        /// <summary>
        /// Alpha is ModelOpacity mapped from [0, 1] to [0, 255], so the default 0.5 gives 127. Any
        /// failure, such as an index outside the palette, returns an empty MaterialGroup instead of
        /// throwing.
        /// </summary>
        private Material GetMaterial(int colorIndex)
        {
            try
            {
                if (!Materials.TryGetValue(colorIndex, out var res))
                {
                    var color = _paletteSmall.Colors[colorIndex];
                    res =
                        new DiffuseMaterial(new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                                                                    (byte)Scale(ModelOpacity, 0, 1, 0, 255),
                                                                    color.R, color.G, color.B)));
                    Materials.Add(colorIndex, res);
                }
                return res;
            }
            catch
            {
                return new MaterialGroup();
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the given name; none of the setters in this class call it.
        /// </summary>
        public void OnPropertyChanged(string s)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s));
        }

        /// <summary>
        /// Turns a pulse's arrival time into a period position, clamped to [0, periodCount]. An
        /// arrival of 50 with a period length of 0.02 gives 0.05 / 0.02 = 2.5; negative results
        /// become 0.
        /// </summary>
        private static double GetPeriod(IComplexPulse complexPulse, int periodCount, double periodLenght)
        {
            var period = complexPulse.ActualTimeOfArrival / 1000d / periodLenght;

            if (period < 0)
                period = 0;
            else if (period >= periodCount)
                period = periodCount;

            return period;
        }

        public double MeasureLength { get; set; } = 1;

        private bool _redrawPrpdOnRescale = true;
        /// <summary>
        /// Uses the scale settings filter only when that view model exists and its NoiseFilter is
        /// on; otherwise the same sequence is returned.
        /// </summary>
        public IEnumerable<IComplexPulse> FilterPulses(IEnumerable<IComplexPulse> pulses, double ampFactor)
        {
            if (ScaleSettingsViewModel?.NoiseFilter == true)
                return ScaleSettingsViewModel.FilterPulses(pulses, ampFactor);

            return pulses;
        }

        /// <summary>
        /// Shrinks the hit matrix (phase columns by amplitude rows) to mx × my by adding the hit
        /// counts of cells that fall together; polarity is ignored. With the default 256 columns
        /// and mx 96, column 128 maps to 47 and column 255 to 95. An empty matrix or any error
        /// gives the zero grid.
        /// </summary>
        public uint[,] ToUnipolarMatrix(int mx = 96, int my = 32)
        {
            var res = new uint[mx, my];
            try
            {
                lock (_prpdLock)
                {
                    if (_prpdMatrix == null)
                        return res;

                    var mxInternal = _prpd_mx - 1;
                    var mxExternal = mx - 1;

                    var myInternal = _prpd_my - 1;
                    var myExternal = my - 1;

                    for (var mi = 0; mi < _prpd_mx; mi++)
                    {
                        for (var mj = 0; mj < _prpd_my; mj++)
                        {
                            var x = _prpdMatrix[mi, mj];

                            if (x == null || x.Hits.Count == 0)
                                continue;

                            var i = (int)Scale(mi, 0, mxInternal, 0, mxExternal);
                            var j = (int)Scale(mj, 0, myInternal, 0, myExternal);

                            res[i, j] += (uint)x.Hits.Count;
                        }
                    }
                }
                return res;
            }
            catch
            {
                return res;
            }
        }

        public bool RedrawPrpdOnRescale
        {
            get => _redrawPrpdOnRescale;
            set => _redrawPrpdOnRescale = value;
        }

        public bool DelayPrpd
        {
            get => _delayPrpd;
            set => _delayPrpd = value;
        }

        public ScaleSettingsViewModel ScaleSettingsViewModel { get; private set; }

        /// <summary>
        /// Offline path, run under _prpdLock on the UI thread by the dependency property callback.
        /// It clears both views, reads the measurement setup from the first pulse's Owner, converts
        /// all pulses and hands them to DrawData; calls made there that take _prpdLock again
        /// succeed because Monitor locks are reentrant.
        /// </summary>
        internal void ItemsSourceChanged()
        {
            lock (_prpdLock)
                try
                {
                    // From here on DrawAsync keeps the grid sizes set below instead of choosing
                    // them from the pulse count.
                    _isOnline = false;

                    aQ02tp.Text = string.Empty;
                    aQ02tn.Text = string.Empty;

                    prpdSurf.Fill = Brushes.Transparent;
                    modelVisual.Content = null;
                    q02OnScale.Text = null;

                    // A value that is not a pulse sequence, including null, leaves the views
                    // cleared and draws nothing; OnDone is still raised.
                    if (ItemsSource is IEnumerable<IComplexPulse> items)
                    {
                        _prpdMatrix = null;

                        var item = items.FirstOrDefault();

                        if (item != null && item.Owner != null)
                        {
                            _measurementType = item.Owner.MeasurementType;
                            _firstScale = true;
                            IsUHf = !item.Owner.IsHF;

                            ScaleSettingsViewModel =
                                ScaleSettingsCollectionViewModel.Default.GetScaleSettings(_measurementType);

                            var periodLenght = ((IPdDevice)item.Owner.Owner).Period;
                            MeasureLength = item.Owner.MeasureLength;
                            _fullLenght = item.Owner.MeasureLength;
                            _forceMeasurementLenght = TimeSpan.FromSeconds(item.Owner.MeasureLength);
                            _freq = 1 / ((IPdDevice)item.Owner.Owner).Period;

                            // The period count is the measurement length divided by the period
                            // length, rounded, with a floor of 1. A length of 1 with a period of
                            // 0.02 gives 50 periods and a period grid of min(500, 128) = 128.
                            var periodCount =
                                (int)Math.Max(Math.Round(item.Owner.MeasureLength / periodLenght), 1);

                            _periodCount = periodCount;

                            _q02array.Clear();

                            _mx = Math.Min(periodCount * 10, 128);
                            _my = 128;
                            _mz = 360;

                            var filteredItems = FilterPulses(items, PulseUnitTools.GetAmpFactor(this));

                            Input3D[] data;

                            // In nC mode HF amplitudes are multiplied by Sens here, matching the
                            // scaling that live Animate applies.
                            if (IsAmplitudeInNc && !IsUHf)
                                data = filteredItems.Select(i
                                                        => new Input3D
                                                        {
                                                            Amp = (float)(i.ActualAmplitude * Sens),
                                                            Phase = (float)i.Phase,
                                                            Period =
                                                                (float)GetPeriod(i, periodCount, periodLenght)
                                                        })
                                                    .ToArray();
                            else
                                data = filteredItems.Select(i
                                                        => new Input3D
                                                        {
                                                            Amp = (float)i.ActualAmplitude,
                                                            Phase = (float)i.Phase,
                                                            Period =
                                                                (float)GetPeriod(i, periodCount, periodLenght)
                                                        })
                                                    .ToArray();

                            DrawData(periodCount, data);
                        }
                        else
                        {
                            // Pulses without an owner, or an empty sequence, leave the control
                            // disabled and half transparent.
                            IsEnabled = false;
                            Opacity = .5;
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    OnDone();
                }
        }

        /// <summary>
        /// Prepares the same scale and grid state that ItemsSourceChanged derives from pulse
        /// owners, for a caller that then supplies data through DrawData.
        /// </summary>
        public void Setup(MeasurementType type, bool uhf, double mLen, double freq, int periodCount)
        {
            _measurementType = type;
            _firstScale = true;
            IsUHf = uhf;

            MeasureLength = mLen;
            _fullLenght = mLen;
            _forceMeasurementLenght = TimeSpan.FromSeconds(mLen);
            _freq = freq;

            _q02array.Clear();

            _mx = Math.Min(periodCount * 10, 128);
            _my = 128;
            _mz = 360;
        }

        /// <summary>
        /// The scale is set first because both drawings read it. When _redrawPrpdOnRescale is set,
        /// SetupAmpScale has already drawn the hit bitmap, so the separate task runs only when it
        /// is off.
        /// </summary>
        public void DrawData(int periodCount, Input3D[] data)
        {
            SetupAmpScale(data);
            Enable();
            Draw(data, periodCount);
            if (data.Length > 0 && !_redrawPrpdOnRescale)
            {
                Task.Factory.StartNew(DrawPrpdAsync,
                                      data);
            }
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var _this = d as Channel3DAnimated;
            _this?.ItemsSourceChanged();
        }

        /// <summary>
        /// Linear mapping from [min, max] to [minScale, maxScale], clamped to that range. Scale(75,
        /// 0, 100, 0, 4) gives 3, and 150 gives 4. A NaN or infinite result, as when min equals
        /// max, returns minScale.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var res = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(res) || double.IsInfinity(res)) return minScale;
            if (res < minScale) return minScale;
            if (res > maxScale) return maxScale;

            return res;
        }

        /// <summary>
        /// Runs on a thread-pool thread; TimerEvent takes _lock before touching the buffer.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TimerEvent();
        }

        /// <summary>
        /// Writes the colour scale bounds and the amplitude axis labels in display units, using the
        /// amplitude factor and the unit text. A set fixed maximum is shown as the colour scale
        /// maximum, multiplied by Sens for HF in nC mode.
        /// </summary>
        public void SetAmpText()
        {
            // Returns the rounded value with its sign flipped when positive is false; the unit
            // argument is not used.
            string GetQ02Text(double val, string un, bool positive)
            {
                return (positive ? DoubleTools.SmartRound(val) : DoubleTools.SmartRound(val * -1)).ToString();
            }

            try
            {
                var f = PulseUnitTools.GetAmpFactor(this);
                var val = _currentAmpMin;
                var m = (Math.Abs(_currentAmpMax - _currentAmpMin) / 5);
                var un = PulseUnitTools.GetUnits(this);

                if (IsUHf)
                {
                    scale3d.Min = string.Format("{0:0}", _currentAmpMin * f);
                    scale3d.Max = string.Format("{0:0}", (_fixedMaxAmpUhf.HasValue ? _fixedMaxAmpUhf.Value : _currentAmpMax) * f);

                    scale3d.Text = $"{Tools.Properties.Resources.ColorScale3D}, {un}";
                }
                else
                {
                    scale3d.Min = string.Format("{0:0.00}", _currentAmpMin * f);

                    var max = _currentAmpMax;

                    if (_fixedMaxAmp.HasValue)
                    {
                        if (_isAmplitudeInNc)
                            max = _fixedMaxAmp.Value * Sens;
                        else
                            max = _fixedMaxAmp.Value;
                    }

                    scale3d.Max = string.Format("{0:0.00}", max * f);
                    scale3d.Text = $"{Tools.Properties.Resources.ColorScale3D}, {un}";
                }

                if (aUt.Text != un)
                    aUt.Text = un;

                if (IsUHf)
                {
                    a25t.Text = string.Empty;

                    // UHF labels step evenly from the lower bound in fifths of the range. From −80
                    // to 20 the step is 20, giving −80, −60, −40, −20, 0 and 20.
                    for (var i = 0; i < 6; i++, val += m)
                    {
                        var mStr = DoubleTools.SmartRound(val * f).ToString();

                        switch (i)
                        {
                            case 0:
                                a0t.Text = mStr;
                                break;

                            case 1:
                                a1t.Text = mStr;
                                break;

                            case 2:
                                a2t.Text = mStr;
                                break;

                            case 3:
                                a3t.Text = mStr;
                                break;

                            case 4:
                                a4t.Text = mStr;
                                break;

                            case 5:
                                a5t.Text = mStr;
                                break;
                        }
                    }
                }
                else
                {
                    // HF labels are symmetric about zero: the outer pair shows ±max, the next pair
                    // ±60% and the inner pair ±20%. A max of 10 gives −10, −6, −2, 0, 2, 6 and 10
                    // before the unit factor.
                    a25t.Text = "0";

                    var curDiv5 = Math.Abs(_currentAmpMax);

                    a0t.Text = GetQ02Text(curDiv5 * f, un, false);
                    a5t.Text = GetQ02Text(curDiv5 * f, un, true);

                    val = Scale(60d, 0, 100, 0, curDiv5);
                    a1t.Text = GetQ02Text(val * f, un, false);
                    a4t.Text = GetQ02Text(val * f, un, true);

                    val = Scale(20, 0, 100, 0, curDiv5);
                    a2t.Text = GetQ02Text(val * f, un, false);
                    a3t.Text = GetQ02Text(val * f, un, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Steps through quarters of TotalPeriods but writes only the half-way and full-span
        /// labels; with 50 periods s12 shows 25 and s1 shows 50.
        /// </summary>
        private void SetPeriodText()
        {
            var val = 0d;
            var delta = TotalPeriods / 4;

            for (var i = 0; i < 5; val += delta, i++)
            {
                switch (i)
                {
                    case 0:
                        break;
                    case 1:
                        break;
                    case 2:
                        s12.Text =
                            Math.Round(val, 1).ToString();
                        break;
                    case 3:
                        break;
                    case 4:
                        s1.Text =
                            Math.Round(val, 1).ToString();
                        break;
                }
            }
        }

        /// <summary>
        /// Drops the hit matrix and Q02 samples and blanks the bitmap, leaving the 3D bars and the
        /// live buffer as they are.
        /// </summary>
        public void ClearPrpd()
        {
            try
            {
                lock (_prpdLock)
                {
                    _q02array.Clear();
                    _prpdMatrix = null;
                    prpdSurf.Fill = Brushes.Transparent;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Full reset of both views, the live buffer and the scale start flag, taking _prpdLock
        /// before _lock as Dispose does.
        /// </summary>
        public void Clear()
        {
            try
            {
                lock (_prpdLock)
                    lock (_lock)
                    {
                        _q02array.Clear();
                        _buffer.ClearAll();
                        _firstScale = true;
                        _prpdMatrix = null;

                        prpdSurf.Fill = Brushes.Transparent;
                        modelVisual.Content = null;
                        q02OnScale.Text = null;
                        aQ02tn.Text = null;
                        aQ02tp.Text = null;
                    }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a value at or above the input, found by rounding to the nearest ten and then
        /// adding the increment until it is no longer below. More(23, 5) rounds to 20 and gives 25;
        /// More(−23, 5) gives −20. Inputs within ±increment come back unchanged.
        /// </summary>
        public static double More(double value, int increment)
        {
            if (Math.Abs(value) <= increment)
                return value;

            var res = Math.Round(value / 100, 1) * 100;

            while (res < value)
                res += increment;

            return res;
        }

        /// <summary>
        /// Returns a value at or below the input: whole multiples of the increment come back
        /// rounded, and other values are rounded to the nearest ten and then reduced by the
        /// increment until they are no longer above. Less(−70, 5) gives −70, and Less(−87, 5)
        /// rounds to −90 and stops there.
        /// </summary>
        public static double Less(double value, int increment)
        {
            if (Math.Abs(value) <= increment)
                return value;

            if (Math.Round(value) % increment == 0)
                return Math.Round(value);

            var res = Math.Round(value / 100, 1) * 100;

            while (res > value)
                res -= increment;

            return res;
        }

        /// <summary>
        /// Sets the amplitude scale from the first source that applies: an enabled
        /// ScaleSettingsViewModel (converted out of display units by dividing by the amplitude
        /// factor), then an enabled preset in ScaleSettings for the current type, then the shared
        /// Max and Min when IsCommonScale is set, and finally the data. Data-driven scales only
        /// grow after the first pass, and the hit matrix is remapped before the new maximum is
        /// stored.
        /// </summary>
        public void SetupAmpScale(IEnumerable<Input3D> data)
        {
            try
            {
                _isScaleSetupRunning = true;
                double? predefScale = null;
                double? predefScaleMax = null;

                var scaleFactor = PulseUnitTools.GetAmpFactor(this);

                if (ScaleSettingsViewModel != null && ScaleSettingsViewModel.IsEnabled)
                {
                    predefScale = ScaleSettingsViewModel.Min / scaleFactor;
                    predefScaleMax = ScaleSettingsViewModel.Max / scaleFactor;
                }
                else if (ScaleSettings != null)
                {
                    switch (MeasurementType)
                    {
                        case MeasurementType.HfSin:
                        {
                            if (ScaleSettings.ScaleHf.IsEnabled)
                            {
                                // The HF preset starts at zero; its maximum is converted from nC
                                // to stored units further down.
                                predefScale = 0;

                                // When not in nC, HF amplitudes have not been multiplied by Sens,
                                // so the preset is divided by it where MaxAmp is set.
                                predefScaleMax = ScaleSettings.ScaleHf.Value;
                            }

                            break;
                        }

                        case MeasurementType.UhfSin:
                        {
                            if (ScaleSettings.ScaleUhf.IsEnabled)
                            {
                                predefScale = MINUHF;
                                predefScaleMax = ScaleSettings.ScaleUhf.Value;
                            }

                            break;
                        }
                    }
                }

                if (data != null)
                {
                    // Voltage-like types use a zero base and the raw batch maximum without
                    // rounding; every other type goes to the default branch.
                    switch (_measurementType)
                    {
                        case MeasurementType.UhfSinV:
                        case MeasurementType.TukConnectSin:
                        case MeasurementType.KgsSin:
                        {
                            Min = 0;
                            _uhfScaleBase = 0;

                            if (predefScaleMax.HasValue && predefScale.HasValue)
                            {
                                _uhfScaleBase = predefScale.Value;
                                _uhfMax = predefScaleMax.Value;
                            }
                            else if (IsCommonScale)
                            {
                                _uhfMax = Max;
                                _uhfScaleBase = Min;
                            }
                            else
                            {
                                // On an empty batch Max throws, the catch absorbs it, and the
                                // scale and hit bitmap stay as they were.
                                var mx = data.Max(i => i.Amp);

                                int scaleMin = 0;

                                if (ForceUHFScale != null)
                                    scaleMin = 0;

                                if (_measurementType == MeasurementType.Goose)
                                    scaleMin = 0;

                                if (_firstScale)
                                {
                                    _uhfMax = mx;
                                    _uhfScaleBase = scaleMin;
                                    _firstScale = false;
                                }
                                else
                                {
                                    // After the first pass the maximum only grows; the matrix is
                                    // remapped with the old maximum before _uhfMax takes the new
                                    // one.
                                    var umax = Math.Max(mx, _uhfMax);
                                    if (_uhfMax != umax)
                                    {
                                        RescalePrpdMatrix(_uhfMax, umax);
                                        _uhfMax = umax;
                                    }
                                    _uhfScaleBase = Math.Min(_uhfScaleBase, scaleMin);
                                }
                            }

                            break;
                        }

                        default:
                        {
                            if (IsUHf)
                            {
                                if (predefScaleMax.HasValue && predefScale.HasValue)
                                {
                                    _uhfScaleBase = predefScale.Value;
                                    _uhfMax = predefScaleMax.Value;
                                }
                                else if (IsCommonScale)
                                {
                                    _uhfMax = Max;
                                    _uhfScaleBase = Min;
                                }
                                else
                                {
                                    // The UHF maximum is rounded up with More and the base rounded
                                    // down with Less. A batch peak of −23 gives a top of −20 and a
                                    // base of −70; a forced base of −87 gives −90 instead.
                                    var mx = More(data.Max(i => i.Amp), 5);
                                    var zz = Less(-70, 5);

                                    if (ForceUHFScale.HasValue)
                                        zz = Less(ForceUHFScale.Value, 5);
                                    if (_measurementType == MeasurementType.Goose)
                                        zz = 0;

                                    if (_firstScale)
                                    {
                                        _uhfMax = mx;
                                        _uhfScaleBase = zz;
                                        _firstScale = false;
                                    }
                                    else
                                    {
                                        var umax = Math.Max(mx, _uhfMax);

                                        if (_uhfMax != umax)
                                        {
                                            RescalePrpdMatrix(_uhfMax, umax);
                                            _uhfMax = umax;
                                        }

                                        _uhfScaleBase = Math.Min(_uhfScaleBase, zz);
                                    }
                                }
                            }
                            else
                            {
                                if (predefScaleMax.HasValue && predefScale.HasValue)
                                {
                                    // In nC mode stored HF amplitudes already include the
                                    // sensitivity, so the preset is used as is; otherwise it is
                                    // divided by _hfSens, so a preset of 100 with _hfSens 2 gives
                                    // 50.
                                    if (_isAmplitudeInNc)
                                        MaxAmp = predefScaleMax.Value;
                                    else
                                        MaxAmp = predefScaleMax.Value / _hfSens;

                                    MinAmp = 0;
                                }
                                else if (IsCommonScale)
                                {
                                    MaxAmp = Max;
                                    MinAmp = Min;
                                }
                                else
                                {
                                    // The HF maximum is the largest magnitude plus 5% headroom: a
                                    // peak of 8 gives 8.4, and a later peak of 10 gives 10.5,
                                    // remapping the matrix from 8.4 to 10.5.
                                    var mx = data.Max(i => Math.Abs(i.Amp));
                                    mx += mx * 0.05;

                                    if (_firstScale)
                                    {
                                        MaxAmp = mx;
                                        MinAmp = 0;

                                        _firstScale = false;
                                    }
                                    else
                                    {
                                        var amax = Math.Max(mx, MaxAmp);

                                        if (amax != MaxAmp)
                                        {
                                            RescalePrpdMatrix(MaxAmp, amax);
                                            MaxAmp = amax;
                                        }

                                        MinAmp = 0;
                                    }
                                }
                            }
                            break;
                        }
                    }

                    // The bitmap is redrawn with this same batch, so new pulses are counted at
                    // their rows under the updated scale.
                    if (_redrawPrpdOnRescale)
                        DrawPrpd(data);
                }
            }
            catch
            {
            }
            finally
            {
                _isScaleSetupRunning = false;
            }
        }

        /// <summary>
        /// Makes the next scale pass start again from the data and discards the hit matrix, whose
        /// rows belong to the old scale.
        /// </summary>
        public void ResetScale()
        {
            lock (_prpdLock)
            {
                _firstScale = true;
                _prpdMatrix = null;
            }
        }

        /// <summary>
        /// Moves each stored cell to the amplitude row it would have under the new maximum, keeping
        /// its phase column; the lower bound is read from the current fields. For HF with 96 rows,
        /// min 0 and a maximum going from 10 to 20, row 95 stands for 10 and moves to row 47. When
        /// two cells land on one row, the one copied last, from the higher old row, is kept.
        /// </summary>
        internal void RescalePrpdMatrix(double oldMax, double newMax)
        {
            lock (_prpdLock)
            {
                try
                {
                    if (_prpdMatrix == null)
                        return;

                    var oldMx = oldMax;
                    var oldMn = MinAmp;

                    if (IsUHf)
                    {
                        oldMn = _uhfScaleBase;
                        oldMx = oldMax;
                    }

                    var newMx = newMax;
                    var newMn = MinAmp;

                    if (IsUHf)
                    {
                        newMn = _uhfScaleBase;
                        newMx = newMax;
                    }

                    var newMatr = new PRPDMatrixElement[_prpd_mx, _prpd_my];

                    for (var mx = 0; mx < _prpd_mx; mx++)
                        for (var my = 0; my < _prpd_my; my++)
                            if (_prpdMatrix[mx, my] != null)
                            {
                                var val = Scale(my, 0, _prpd_my - 1, oldMn, oldMx);
                                int ny;

                                if (IsUHf)
                                    ny = (int)Scale(val, newMn, newMx, 0, _prpd_my - 1);
                                else
                                    ny = (int)Scale(Math.Min(Math.Abs(val), newMx), newMn, newMx, 0, _prpd_my - 1);

                                newMatr[mx, ny] = _prpdMatrix[mx, my];
                            }

                    _prpdMatrix = newMatr;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The timer is stopped while drawing and started afterwards so ticks cannot overlap.
        /// Drawing an empty batch adds no hits but still applies aging and renders a fresh bitmap.
        /// </summary>
        private void _prpdCleaner_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (_prpdLock)
                {
                    _prpdCleaner.Stop();
                    if (_prpdMatrix != null && !_isPaused)
                        DrawPrpd(new Input3D[0]);
                    _prpdCleaner.Start();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Task entry point; any other state object is ignored.
        /// </summary>
        private void DrawPrpdAsync(object state)
        {
            if (state is IEnumerable<Input3D> data)
                DrawPrpd(data);
        }

        public double Freq
        {
            get => _freq;
            set => _freq = value;
        }

        /// <summary>
        /// When set, DrawPrpd takes its Q02 input from this callback, and _q02array is neither
        /// trimmed nor filled.
        /// </summary>
        public Q02Callback Q02ResolveCallback { get; set; }

        private readonly object _prpdLock = new object();
        /// <summary>
        /// Hit cells indexed by phase column and amplitude row, created lazily by DrawPrpd and set
        /// to null wherever a scale or unit change makes the rows invalid.
        /// </summary>
        private PRPDMatrixElement[,] _prpdMatrix;
        /// <summary>
        /// Largest hit count in any cell, rounded up by More in steps of 5; it sets the top of the
        /// colour range and the counts-per-second label.
        /// </summary>
        private int _maxHits;
        /// <summary>
        /// Timestamped amplitudes used to compute Q02 when no callback is set; each DrawPrpd call
        /// appends its pulses with one shared timestamp.
        /// </summary>
        private readonly List<Q02Item> _q02array = new List<Q02Item>();

        private class Q02Item
        {
            public Q02Item(DateTime key, double value)
            {
                Key = key;
                Value = value;
            }

            public DateTime Key { get; set; }

            public double Value { get; set; }
        }


        /// <summary>
        /// Adds a batch to the hit matrix and renders it to a 256×256 bitmap with the Q02 lines,
        /// all under _prpdLock; the bitmap and the positive and negative Q02 values are then posted
        /// to SyncPrpd.
        /// </summary>
        private void DrawPrpd(IEnumerable<Input3D> data)
        {
            Bitmap bmp = null;
            lock (_prpdLock)
                try
                {
                    double? lv = null;
                    double? ln = null;

                    if (_prpdMatrix == null)
                        _prpdMatrix = new PRPDMatrixElement[_prpd_mx, _prpd_my];

                    var max = MaxAmp;
                    var min = MinAmp;

                    if (IsUHf)
                    {
                        min = _uhfScaleBase;
                        max = _uhfMax;
                    }



                    var time = DateTime.Now;

                    // Aged samples are cut from the front of the list, where the oldest entries
                    // sit because every call appends in time order, and then this batch's
                    // non-virtual amplitudes are appended.
                    if (Q02ResolveCallback == null)
                    {
                        if (_q02array.Count > 0)
                        {
                            var kill =
                                _q02array.Where(i => (time - i.Key).TotalSeconds > _maxKeepSeconds)
                                         .Select((i, j) => j)
                                         .LastOrDefault();

                            if (kill > 0)
                                _q02array.RemoveRange(0, kill);
                        }

                        _q02array.AddRange(
                                           data.Where(i => !i.IsVirtual).Select(i => new Q02Item(time, i.Amp)));
                    }
                    PRPDMatrixElement cur;

                    foreach (var p in data.Where(p => !p.IsVirtual))
                    {
                        var ej = 0;
                        // The first matrix index is phase and the second amplitude; despite its
                        // name, yy is the phase column. A phase of 180 gives column 127 of 256.
                        var yy = (int)Scale(p.Phase, 0, 360, 0, _prpd_mx - 1);

                        if (IsUHf)
                            ej = (int)Scale(p.Amp, min, max, 0, _prpd_my - 1);
                        else
                            ej = (int)Scale(Math.Min(Math.Abs(p.Amp), max), min, max, 0, _prpd_my - 1);

                        // UHF cells carry no polarity. HF cells are positive for amplitudes above
                        // zero, and a zero amplitude counts as negative.
                        var polarity = MXPolar.Invariant;

                        if (!IsUHf)
                        {
                            if (p.Amp > 0)
                                polarity = MXPolar.Pos;
                            else
                                polarity = MXPolar.Neg;
                        }

                        cur = _prpdMatrix[yy, ej];

                        // A cell holding the other polarity is replaced by a fresh one, so its
                        // earlier hits are discarded.
                        if (cur != null && cur.Polar != polarity)
                            cur = null;

                        if (cur == null)
                        {
                            cur = new PRPDMatrixElement { Polar = polarity };
                            _prpdMatrix[yy, ej] = cur;
                        }

                        cur.Add();
                    }

                    var n = 256;

                    bmp = new Bitmap(n, n);
                    {
                        // The maximum is taken before the aging pass below, so it can still
                        // include hits removed later in this call.
                        _maxHits = 0;

                        var lst = _prpdMatrix.Cast<PRPDMatrixElement>().Where(e => e != null);

                        var enumerable = lst as PRPDMatrixElement[]  ?? lst.ToArray();
                        if (enumerable.Any())
                            _maxHits = (int)More(enumerable.Max(i => i.Hits.Count), 5);
                    }

                    var now = DateTime.Now;

                    using (var gr = Graphics.FromImage(bmp))
                    {
                        if (PRPDControl.Contrast)
                            gr.FillRectangle(_prpdTextureBrush, 0, 0, n, n);

                        gr.CompositingQuality = CompositingQuality.HighSpeed;
                        gr.SmoothingMode = SmoothingMode.None;

                        // Half a cell in pixels along each axis: 256/256/2 = 0.5 for phase and
                        // 256/96/2 ≈ 1.33 for amplitude, used to centre each rectangle on its
                        // cell.
                        var pSice = (float)n / _prpd_mx / 2;
                        var pSize = (float)n / _prpd_my / 2;

                        for (var mx = 0; mx < _prpd_mx; mx++)
                            for (var my = 0; my < _prpd_my; my++)
                                if (_prpdMatrix[mx, my] != null)
                                {
                                    cur = _prpdMatrix[mx, my];

                                    // Hits older than _maxKeepSeconds are removed, and a cell left
                                    // without hits becomes null so it is no longer drawn or
                                    // counted.
                                    foreach (var time1 in cur.Hits.Where(h => (now - h).TotalSeconds > _maxKeepSeconds)
                                                             .ToArray())
                                        cur.Hits.Remove(time1);

                                    if (cur.Hits.Count == 0)
                                        _prpdMatrix[mx, my] = null;

                                    else
                                    {
                                        // Amplitude is drawn horizontally and phase vertically. HF
                                        // positive cells fill the right half outward from the
                                        // centre and negative cells the left half: row 95 of a
                                        // positive cell maps to 128 + 128 = 256, and of a negative
                                        // cell to 0.
                                        var x = Scale(mx, 0, _prpd_mx - 1, 0, n);
                                        var y = Scale(my, 0, _prpd_my - 1, 0, n);

                                        switch (cur.Polar)
                                        {
                                            case MXPolar.Pos:
                                                y = n / 2 + (y / 2);
                                                break;

                                            case MXPolar.Neg:
                                                y = n / 2 - (y / 2);
                                                break;
                                        }

                                        var cnt = cur.Hits.Count;

                                        // With _delayPrpd on, only hits at least one second old
                                        // are counted, so each new hit shows up about a second
                                        // after it arrives.
                                        if (_delayPrpd)
                                            cnt = cur.Hits.Where(i => (DateTime.Now - i).TotalSeconds >= 1).Count();

                                        if (cnt > 0)
                                        {
                                            // Colour index is the count scaled over [0, _maxHits];
                                            // a count of 5 with a maximum of 25 picks colour 51.
                                            // Out-of-range or invalid results fall back to colour
                                            // 0.
                                            var ci = Scale(cnt, 0, _maxHits, 0, _palette.Colors.Count - 1);

                                            if (double.IsNaN(ci) || double.IsInfinity(ci) || ci < 0 ||
                                                ci >= _palette.Colors.Count)
                                                ci = 0;

                                            var cr = _palette.Colors[(int)ci];

                                            var b = new SolidBrush(Color.FromArgb(255, cr.R, cr.G, cr.B));

                                            gr.FillRectangle(b, (float)y - pSize, (float)x - pSice, (float)n / _prpd_my + 1, (float)n / _prpd_mx + 1);
                                        }
                                    }
                                }

                        Q02CalculationData calcData = null;

                        // Callback data is multiplied by _hfSens in place for HF in nC mode, so it
                        // matches the stored amplitudes.
                        if (Q02ResolveCallback != null)
                        {
                            calcData = Q02ResolveCallback();

                            if (calcData != null && calcData.Data != null)
                            {
                                if (!IsUHf && _isAmplitudeInNc)
                                {
                                    var sens = (float)_hfSens;

                                    for (var i = 0; i < calcData.Data.Length; i++)
                                        calcData.Data[i] *= sens;
                                }
                            }
                        }

                        if (calcData == null)
                        {
                            if (_q02array.Count > 0)
                            {
                                // The duration is the forced measurement length when one is set,
                                // otherwise the span from the oldest to the newest sample; a
                                // single timestamp gives zero, and no line is drawn.
                                var isd = _forceMeasurementLenght.HasValue ? _forceMeasurementLenght.Value : _q02array[_q02array.Count - 1].Key - _q02array[0].Key;

                                calcData = new Q02CalculationData(
                                                                  _q02array.Select(a => (float)a.Value).ToArray(),
                                                                  isd);
                            }
                        }

                        if (calcData != null)
                        {
                            var lenght = calcData.Lenght;

                            if (lenght.TotalSeconds > 0)
                            {
                                if (IsUHf)
                                {
                                    // A UHF Q02 of −75 or lower is not drawn; other values are
                                    // clamped to [min, max] and drawn as a vertical line. With min
                                    // −80 and max −20, a value of −50 lands at x = 128.
                                    var uhfval = PdExpertExtensions.GetQ02(calcData.Data, lenght, false, _freq, IsUHf);

                                    if (uhfval > -75)
                                    {
                                        if (uhfval < min)
                                            uhfval = min;

                                        if (uhfval > max)
                                            uhfval = max;

                                        lv = uhfval;

                                        var yy = Scale(uhfval, min, max, 0, n);

                                        gr.DrawLine(new System.Drawing.Pen(Color.Tomato), new System.Drawing.Point((int)yy, 0), new System.Drawing.Point((int)yy, n));
                                    }
                                }
                                else
                                {
                                    double val2;

                                    // HF Q02 is computed separately for non-negative and negative
                                    // samples, and a nonzero result is drawn in its half. A
                                    // positive value of 5 with min 0 and max 10 scales to 128 and
                                    // is drawn at 128 + 64 = 192.
                                    var val = PdExpertExtensions.GetQ02(calcData.Data.Where(i => i >= 0), lenght, true, _freq, IsUHf);

                                    if (val != 0)
                                    {
                                        if (Math.Abs(val) < min)
                                            val = min;

                                        if (Math.Abs(val) > max)
                                            val = max;

                                        lv = val;

                                        val2 = Scale(val, min, max, 0, n);

                                        val2 = n / 2 + val2 / 2;

                                        gr.DrawLine(new System.Drawing.Pen(Color.Tomato), new System.Drawing.Point((int)val2, 0), new System.Drawing.Point((int)val2, n));
                                    }
                                    var val4 = PdExpertExtensions.GetQ02(calcData.Data.Where(i => i < 0), lenght, true, _freq, IsUHf);

                                    if (val4 != 0)
                                    {
                                        if (Math.Abs(val4) < min)
                                            val4 = min;

                                        if (Math.Abs(val4) > max)
                                            val4 = -max;

                                        ln = val4;

                                        val2 = Scale(Math.Abs(val4), min, max, 0, n);

                                        val2 = n / 2 - val2 / 2;

                                        gr.DrawLine(new System.Drawing.Pen(Color.Tomato), new System.Drawing.Point((int)val2, 0), new System.Drawing.Point((int)val2, n));
                                    }
                                }
                            }
                        }
                    }

                    // Background priority lets input and 3D updates go first. SyncPrpd disposes
                    // the bitmap; when an exception occurs before this post, the catch disposes it
                    // instead.
                    Dispatcher.BeginInvoke(new Action<Bitmap, double?, double?>(SyncPrpd), DispatcherPriority.Background, bmp, lv, ln);
                }
                catch
                {
                    // ignored
                    bmp?.Dispose();
                }
        }

        /// <summary>
        /// Applies a finished bitmap and Q02 values on the UI thread: the counts-per-second label,
        /// the bitmap fill, the Q02 value label and the positions of the positive and negative
        /// markers. The bitmap is disposed in every case once ToImageSource has used it.
        /// </summary>
        private void SyncPrpd(Bitmap bmp, double? p, double? n)
        {
            try
            {
                // Hits per second, truncated: 25 hits over a measurement length of 1 shows 25.
                scalePrpd.Max = ((int)(_maxHits / MeasureLength)).ToString();

                prpdSurf.Fill = new ImageBrush {
                    ImageSource = bmp.ToImageSource()
                };
                var un = PulseUnitTools.GetUnits(this);

                var max = MaxAmp;
                var min = MinAmp;

                if (IsUHf)
                {
                    min = _uhfScaleBase;
                    max = _uhfMax;
                }

                var f = PulseUnitTools.GetAmpFactor(this);

                // Offline data takes Q02 from the whole pulse set and scales it like the converted
                // amplitudes; live data shows the UHF value, or the larger HF magnitude, only
                // while the buffer still holds batches.
                if (ItemsSource is IEnumerable<IComplexPulse> ie)
                {
                    var calc = ie.GetQ02() * f;

                    if (IsAmplitudeInNc && !IsUHf)
                    {
                        calc *= Sens;

                        if (IsAmplitudeInPc)
                            calc *= 1000;
                    }

                    q02OnScale.Text = $"{DoubleTools.SmartRound(calc)} {un}";
                }
                else
                {
                    if (IsUHf && p.HasValue)
                    {
                        if (_buffer.Count > 0)
                            q02OnScale.Text = $"{DoubleTools.SmartRound(p.Value * f)} {un}";
                    }
                    else if (p.HasValue || n.HasValue)
                    {
                        var mx2 = double.MinValue;

                        if (p.HasValue)
                            mx2 = Math.Abs(p.Value);

                        if (n.HasValue)
                            mx2 = Math.Max(mx2, Math.Abs(n.Value));

                        if (_buffer.Count > 0)
                            q02OnScale.Text = $"{DoubleTools.SmartRound(mx2 * f)} {un}";
                    }
                }

                if (p.HasValue)
                {
                    aQ02tp.Text = $"{DoubleTools.SmartRound(p.Value * f)} {un}";

                    if (PRPDControl.Contrast)
                        aQ02tp.Foreground = Brushes.White;
                    else
                        aQ02tp.Foreground = Brushes.DarkRed;

                    // A UHF value inside the range is placed at its scaled height. Otherwise the
                    // label is placed above the middle by half the magnitude: p = 10 with min 0
                    // and max 10 gives 0.5 + 0.5 = 1.0.
                    if (IsUHf && p.Value >= min && p.Value <= max)
                        aQ02tp.Position = new Point3D(aQ02tp.Position.X, Scale(p.Value, min, max, 0, 1),
                                                      aQ02tp.Position.Z);
                    else
                        aQ02tp.Position = new Point3D(aQ02tp.Position.X, 0.5 + Scale(Math.Abs(p.Value / 2), min, max, 0, 1),
                                                      aQ02tp.Position.Z);
                }
                else
                    aQ02tp.Foreground = Brushes.Transparent;

                if (n.HasValue)
                {
                    aQ02tn.Text = $"{DoubleTools.SmartRound(n.Value * f)} {un}";

                    if (PRPDControl.Contrast)
                        aQ02tn.Foreground = Brushes.White;
                    else
                        aQ02tn.Foreground = Brushes.DarkRed;

                    aQ02tn.Position = new Point3D(aQ02tn.Position.X, 0.5 - Scale(Math.Abs(n.Value / 2), min, max, 0, 1),
                                                  aQ02tn.Position.Z);
                }
                else
                    aQ02tn.Foreground = Brushes.Transparent;
            }
            catch
            {
            }
            finally
            {
                bmp?.Dispose();
            }
        }

        /// <summary>
        /// Calls take effect only in builds with DEBUG defined. The label is placed above or below
        /// the middle by the scaled half-magnitude plus 0.02: a value of 4 over [0, 10] gives 0.5 +
        /// 0.22 = 0.72.
        /// </summary>
        [Conditional("DEBUG")]
        private void SetTrigger(BillboardTextVisual3D text, double value, double absmin, double absamp)
        {
            if (text == null)
                return;

            if (double.IsNaN(value))
            {
                text.Text = string.Empty;
                return;
            }

            if (_isAmplitudeInNc)
                value *= _hfSens;

            text.Text = $"◄ {DoubleTools.SmartRound(value)}";

            var val = Scale(Math.Abs(value / 2), absmin, absamp, 0, 1);

            if (value > 0)
                val += .02;
            else
                val -= .02;

            text.Position = new Point3D(text.Position.X, 0.5 + (value < 0 ? -val : val), text.Position.Z);
        }

        /// <summary>
        /// Renders a visual over a white background at the given DPI; pixel sizes scale by DPI over
        /// 96, so 200 units wide at 144 DPI gives 300 pixels. A null target returns null.
        /// </summary>
        private static BitmapSource CaptureScreen(Visual target, double dpiX, double dpiY)
        {
            if (target == null)
            {
                return null;
            }

            var bounds = VisualTreeHelper.GetDescendantBounds(target);

            var rtb = new RenderTargetBitmap(
                                             (int)(bounds.Width * dpiX / 96.0),
                                             (int)(bounds.Height * dpiY / 96.0),
                                             dpiX,
                                             dpiY,
                                             PixelFormats.Pbgra32);

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var vb = new VisualBrush(target);
                dc.DrawRectangle(Brushes.White, null, new Rect(new System.Windows.Point(), bounds.Size));
                dc.DrawRectangle(vb, null, new Rect(new System.Windows.Point(), bounds.Size));
            }

            rtb.Render(dv);
            return rtb;
        }

        /// <summary>
        /// Renders the viewport to a PNG in a temporary file, then moves it over the chosen path,
        /// deleting any file already there. A cancelled dialog removes the temporary file, and
        /// errors are shown in a message box titled with the window's title.
        /// </summary>
        private void asveAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tmpFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

                var bmp = new RenderTargetBitmap((int)viewport.ActualWidth, (int)viewport.ActualHeight, 96, 96, PixelFormats.Pbgra32);

                bmp.Render(viewport);

                var pngImage = new PngBitmapEncoder();
                pngImage.Frames.Add(BitmapFrame.Create(bmp));

                using (Stream fileStream = File.Create(tmpFile))
                {
                    pngImage.Save(fileStream);
                }

                var sfd = new SaveFileDialog { DefaultExt = ".png", Filter = "Png Image (.png)|*.png" };

                if (sfd.ShowDialog() == true)
                {
                    if (File.Exists(sfd.FileName))
                        File.Delete(sfd.FileName);

                    File.Move(tmpFile, sfd.FileName);
                }

                if (File.Exists(tmpFile))
                    File.Delete(tmpFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static double ToRad(double degree)
        {
            return degree * Math.PI / 180;
        }

        /// <summary>
        /// Thread entry for the background scale pass started by Animate; any exception ends the
        /// thread quietly.
        /// </summary>
        private void SetupAmpScaleAsync(object state)
        {
            try
            {
                SetupAmpScale(state as IEnumerable<Input3D>);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Drains the live buffer under _lock: the timer stops, the merged pulses are posted to
        /// Draw at Send priority with the buffer's period span, and the finally block decides
        /// whether the timer runs again, tidies the buffer and, once it is empty, blanks the 3D
        /// view and the Q02 label.
        /// </summary>
        private void TimerEvent()
        {
            lock (_lock)
                try
                {
                    _timer.Stop();

                    if (_buffer.Count > 0 && !_isPaused)
                    {
                        var pulses = PulseBufferTools.GetPulses(_buffer);

                        Dispatcher.BeginInvoke(new Action<IEnumerable<Input3D>, double>(Draw),
                                               DispatcherPriority.Send, pulses,
                                               _buffer.TotalPeriods);
                    }
                }
                catch
                {
                }
                finally
                {
                    // The timer restarts only while some batch still holds pulses, so an idle
                    // buffer leaves it stopped until Animate starts a tick again.
                    if (_buffer.Any(i => i.Pulses.Count > 0))
                        _timer.Start();

                    if (_buffer.Count > 0)
                        _buffer.Cleanup();

                    if (_buffer.Count == 0 && !_isPaused)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            q02OnScale.Text = null;
                            modelVisual.Content = null;
                        }));
                    }
                }
        }

        /// <summary>
        /// Lets callers start or stop the live redraw timer directly, for example around pausing.
        /// </summary>
        public void SetTimerState(bool active)
        {
            if (active)
                _timer.Start();
            else
                _timer.Stop();
        }

        private bool _isAmplitudeInNc;

        /// <summary>
        /// A unit change discards the hit matrix, because its amplitude rows were placed using the
        /// old unit's values.
        /// </summary>
        public bool IsAmplitudeInNc
        {
            get => _isAmplitudeInNc;
            set
            {
                if (_isAmplitudeInNc == value)
                    return;

                _isAmplitudeInNc = value;

                lock (_prpdLock)
                    _prpdMatrix = null;
            }
        }

        /// <summary>
        /// In pC mode Animate multiplies HF amplitudes by another 1000, and SyncPrpd applies the
        /// same factor to the offline Q02 in nC mode.
        /// </summary>
        public bool IsAmplitudeInPc { get; set; }
        /// <summary>
        /// When set and no preset applies, SetupAmpScale copies the shared Max and Min as they are
        /// instead of deriving the scale from the data.
        /// </summary>
        public bool IsCommonScale { get; set; }

        public event CameraChangedEventHandler CameraChanged;

        private void OnCameraChanged(ProjectionCamera camera)
        {
            CameraChanged?.Invoke(this, camera);
        }

        /// <summary>
        /// Keeps the orthographic width within [0.15, 12.5]. A change outside that range snaps the
        /// width to the limit and restores the last accepted direction, up vector and position; a
        /// change inside it becomes the new accepted view. _isCamEditing blocks re-entry caused by
        /// these assignments.
        /// </summary>
        private void viewport_CameraChanged(object sender, RoutedEventArgs e)
        {
            if (_isCamEditing) return;

            try
            {
                _isCamEditing = true;

                if (!(viewport.Camera is OrthographicCamera oc))
                    return;

                if (oc.Width >= 12.5)
                {
                    oc.Width = 12.5;
                    oc.LookDirection = _pcld;
                    oc.UpDirection = _pcud;
                    oc.Position = _pcp;
                }
                else if (oc.Width <= 0.15)
                {
                    oc.Width = 0.15;
                    oc.LookDirection = _pcld;
                    oc.UpDirection = _pcud;
                    oc.Position = _pcp;
                }
                else
                {
                    _pcld = oc.LookDirection;
                    _pcud = oc.UpDirection;
                    _pcp = oc.Position;
                }

                OnCameraChanged(viewport.Camera);
            }
            catch
            {
            }
            finally
            {
                _isCamEditing = false;
            }
        }

        /// <summary>
        /// The last accepted camera pose; these keep their zero defaults until the first in-range
        /// change is seen.
        /// </summary>
        private Point3D _pcp;
        private Vector3D _pcld;
        private Vector3D _pcud;
        private bool _isCamEditing;

        public ProjectionCamera Camera
        {
            get => viewport.Camera;
            set => viewport.Camera = value;
        }

        /// <summary>
        /// A left double click raises ZoomNeeded only when it has subscribers, and only then is the
        /// event marked handled.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1)
                {
                    if (e.ChangedButton == MouseButton.Left && ZoomNeeded != null)
                    {
                        ZoomNeeded(this, new EventArgs());
                        e.Handled = true;
                    }
                }
            }
            catch
            {
            }
        }

        [field: NonSerialized]
        public event EventHandler ZoomNeeded;
        /// <summary>
        /// Set by Animate from a UhfSin channel's negative scale base; the default UHF branch of
        /// SetupAmpScale rounds it down with Less and uses it as the scale base.
        /// </summary>
        public double? ForceUHFScale;

        private double? _fixedMaxAmpUhf;

        /// <summary>
        /// Top of the UHF colour range in DrawAsync and the maximum shown on the colour scale; each
        /// change refreshes the scale labels at once.
        /// </summary>
        public double? FixedMaxAmpUhf
        {
            get => _fixedMaxAmpUhf;
            set
            {
                if (_fixedMaxAmpUhf == value)
                    return;

                _fixedMaxAmpUhf = value;

                SetAmpText();
            }
        }

        private double? _fixedMaxAmp;

        /// <summary>
        /// Top of the HF colour range, in nC when IsAmplitudeInNc is set, which DrawAsync divides
        /// by Sens otherwise; each change refreshes the scale labels.
        /// </summary>
        public double? FixedMaxAmp
        {
            get => _fixedMaxAmp;
            set
            {
                if (_fixedMaxAmp == value)
                    return;

                _fixedMaxAmp = value;

                SetAmpText();
            }
        }

        private double? _fixedMaxPPS;

        public double? FixedMaxPPS
        {
            get => _fixedMaxPPS;
            set
            {
                if (_fixedMaxPPS == value)
                    return;

                _fixedMaxPPS = value;
            }
        }

        public event EventHandler ChannelPhaseChanged;

        protected virtual void OnChannelPhaseChanged()
        {
            ChannelPhaseChanged?.Invoke(this, new EventArgs());
        }

        private bool _isScaleSetupRunning;
        private bool _delayPrpd = true;
        /// <summary>
        /// The hit matrix is 256 phase columns by 96 amplitude rows.
        /// </summary>
        private int _prpd_mx = 256;
        private int _prpd_my = 96;
        /// <summary>
        /// Set by ItemsSourceChanged and Setup; when present, DrawPrpd uses it as the Q02 duration
        /// instead of the sample timestamps.
        /// </summary>
        private TimeSpan? _forceMeasurementLenght;
        /// <summary>
        /// Passed to every Q02 calculation; live calls replace it with the descriptor frequency.
        /// </summary>
        private double _freq = 50;

        /// <summary>
        /// Switches to a fixed top-down orthographic view of the bar field; unlike ResetCamera, it
        /// does not raise CameraChanged itself.
        /// </summary>
        private void top_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Camera = new OrthographicCamera
                {
                    FarPlaneDistance = double.PositiveInfinity,
                    NearPlaneDistance = 0.125,
                    UpDirection = new Vector3D(-0.93, 3.55, 0),
                    Width = 2.8,
                    LookDirection = new Vector3D(0, -4.72, 0),
                    Position = new Point3D(0.43, 4.9, 0.45)
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Semi-transparent white (alpha 100) that DrawPrpd paints over the whole bitmap in
        /// contrast mode before drawing cells.
        /// </summary>
        System.Drawing.Brush _prpdTextureBrush = new SolidBrush(Color.FromArgb(100, 255, 255, 255));
    }
}
