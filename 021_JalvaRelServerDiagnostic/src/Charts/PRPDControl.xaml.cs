/*
 * A WPF user control that draws pulse amplitude against phase from 0 to 360° with OxyPlot, from
 * either a list of IComplexPulse items or an IPdMatrix. Assigning ItemsSource, changing Mode or
 * picking a user channel phase all lead to ItemsSourceChanged. It builds a PlotModel on a worker
 * thread in CreateDataModel and installs it in SyncNewModel, but only while the session Guid _id
 * still matches. It then fills the statistics label and the 50/100 Hz boxes. Model, Min, Max,
 * MinCount, MaxCount, _measurementType, _scaleBase and IsUHf are written during a build and read
 * later by DrawSin, AddQuart, AddCross, FindPulse and the selection polygon, so those calls
 * reflect whichever build ran last. Mouse and touch handlers on the model move a selection polygon
 * and pick pulses, and the borders, the sound popup and the save dialog add tag colouring, audio
 * and snapshots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Data.ViewModels;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools.Charts;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib.Audio;
using netExtensionLib.net4.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using AreaSeriesSelect = JalvaRel.Server.Diagnostic.Charts.AreaSeriesSelect;
using MatrixTools = JalvaRel.Server.Diagnostic.Tools.C3D.MatrixTools;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Логика взаимодействия для PRPDControl.xaml
    /// </summary>
    public partial class PRPDControl : UserControl, IPDControl, IChannelPhaseChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so it is shared by every control. When true, ProcessAsync and SetClassColor
        /// replace Text with the title of the channel's tagged class.
        /// </summary>
        public static bool AllowShowClassName { get; set; } = false;
        /// <summary>
        /// Static switch read by GetPalette. Each instance picks its palette once in the _palette
        /// initializer, so changing this affects only controls created afterwards.
        /// </summary>
        public static bool Contrast { get; set; } = false;
        public static readonly DependencyProperty BorderFillProperty = DependencyProperty.Register("BorderFill", typeof(Brush), typeof(PRPDControl), new FrameworkPropertyMetadata(Brushes.WhiteSmoke));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(PRPDControl), new FrameworkPropertyMetadata("~"));
        /// <summary>
        /// The change callback forwards to the instance ItemsSourceChanged. Because WPF raises it
        /// only when the value actually changes, assigning the same object again does not rebuild
        /// the chart.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(object), typeof(PRPDControl), new FrameworkPropertyMetadata(default(object), ItemsSourceChanged));

        /// <summary>
        /// Session token. ItemsSourceChanged replaces it at the start of every rebuild, and
        /// ProcessAsync captures it before its first await. A model or statistics pass begun for an
        /// older source is dropped once the token has moved on.
        /// </summary>
        public Guid _id = Guid.NewGuid();
        /// <summary>
        /// Guards Model and the values derived with it. CreateDataModel holds it on a worker
        /// thread, while SyncNewModel, SetAll and DrawSin take it on their callers' threads.
        /// </summary>
        private readonly object _lock = new object();
        private CultureInfo _culture;


        private bool _allowAreaSelection = false;
        /// <summary>
        /// When set, CreateDataModel pins the colour axis maximum to this value (at least 1), and
        /// DrawPulses skips its smoothing step. Changing it takes effect at the next build.
        /// </summary>
        private double? _fixedMaxPPS;
        /// <summary>
        /// When true, HF amplitudes are multiplied by the channel or matrix Sens in GetAmp,
        /// CreateDataModel and the statistics, and the Ncls unit text is shown.
        /// </summary>
        private bool _isAmplitudeInNc = false;
        /// <summary>
        /// Only a preference. A log axis is used only if a pulse's device attributes also ask for
        /// one, and only in Combine mode.
        /// </summary>
        private bool _preferLogarithmicScale = false;

        /// <summary>
        /// Matrix mode draws an IPdMatrix as a heat map. Grid draws pulses binned into a heat map.
        /// Any other mode draws pulses as a density-coloured scatter. Combine also decides the axis
        /// type and the low colour.
        /// </summary>
        private PRPDMode _mode;

        public PRPDControl()
        {
            _culture = Thread.CurrentThread.CurrentUICulture;
            InitializeComponent();
            // PointSize changes restart this 200 ms timer, so a burst of changes leads to one
            // redraw when the timer fires.
            _pointUpdateTimer.Tick += _pointUpdateTimer_Tick;
            OxyExtensions.SetCustomController(plot);


            // NotDefine is left out of the picker, so it remains only as the initial value of
            // _channelPhaseUser and cannot be chosen again by the user.
            channelPhasePox.ItemsSource = Enum.GetValues(typeof(ChannelPhase)).OfType<ChannelPhase>().Where(p => p != ChannelPhase.NotDefine);
        }

        public bool IsSelectable { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Looked up again on every access, keyed by the current _measurementType. It can be null
        /// when no default collection exists, so callers use null-conditional access.
        /// </summary>
        public ScaleSettingsViewModel ScaleSettings => ScaleSettingsCollectionViewModel.Default?.GetScaleSettings(_measurementType);


        private bool _canChangePhase = true;

        public bool CanChangePhase
        {
            get => _canChangePhase;
            set
            {
                _canChangePhase = value;
                OnPropertyChanged();
            }
        }

        private ChannelPhase _channelPhaseUser = ChannelPhase.NotDefine;

        /// <summary>
        /// The setter always raises PropertyChanged and then pushes the value into the data.
        /// ItemsSourceChanged also assigns this from the source itself; when the source already
        /// holds that value, HandleCustomChannelPhaseChanged finds nothing to change and does not
        /// rebuild again.
        /// </summary>
        public ChannelPhase ChannelPhaseUser
        {
            get => _channelPhaseUser;
            set
            {
                _channelPhaseUser = value;
                OnPropertyChanged();
                HandleCustomChannelPhaseChanged();
            }
        }

        /// <summary>
        /// Writes the user phase back into the data objects and rebuilds only when the stored value
        /// differs. For a pulse list it updates the first pulse's channel and the device matrix
        /// with that channel number. For a matrix it updates the matrix, the device channel with
        /// the same number and any other matrix for that channel. Exceptions are swallowed, so a
        /// partial update leaves the chart as it was.
        /// </summary>
        private void HandleCustomChannelPhaseChanged()
        {
            try
            {
                if (ItemsSource == null)
                {
                    return;
                }

                if (ItemsSource is IEnumerable<IComplexPulse> pulses)
                {
                    // The first pulse's owner stands for the whole list. Pulses in the same list
                    // that belong to other channels are not updated here.
                    var pulse = pulses.FirstOrDefault();
                    if (pulse?.Owner != null && pulse.Owner.ChannelPhaseUser != _channelPhaseUser)
                    {
                        pulse.Owner.ChannelPhaseUser = _channelPhaseUser;
                        if (pulse.Owner.Owner is IPdDevice device)
                        {
                            // Channel and matrix are matched by channel number only.
                            var matrix = device.Matrix.FirstOrDefault(i => i.Channel == pulse.Owner.Number);
                            if (matrix != null)
                            {
                                matrix.ChannelPhaseUser = _channelPhaseUser;
                            }
                        }


                        OnChannelPhaseCahnged();
                    }
                }
                else if (ItemsSource is IPdMatrix matrix)
                {
                    if (matrix.ChannelPhaseUser != _channelPhaseUser)
                    {
                        matrix.ChannelPhaseUser = _channelPhaseUser;
                        if (matrix.Owner?.Owner != null)
                        {
                            // The device is enumerated as a sequence of channels, which is why
                            // FirstOrDefault on it yields a channel.
                            if (matrix.Owner.Owner is IPdDevice<IComplexPulse> device)
                            {
                                var channel = device.FirstOrDefault(c => c.Number == matrix.Channel);
                                if (channel != null)
                                {
                                    channel.ChannelPhaseUser = _channelPhaseUser;
                                }

                                var other = device.Matrix.FirstOrDefault(m => m.Channel == matrix.Channel);
                                // Skips the matrix that was already updated above, in case the
                                // device lists it too.
                                if (other != null && other != matrix)
                                {
                                    other.ChannelPhaseUser = _channelPhaseUser;
                                }
                            }
                        }
                        OnChannelPhaseCahnged();
                    }
                }
            }
            catch { }
        }

        public event EventHandler ChannelPhaseChanged;
        /// <summary>
        /// Starts the rebuild first and then raises the event. ItemsSourceChanged is async void and
        /// returns at its first await, so handlers run while the new model is still being built.
        /// </summary>
        private void OnChannelPhaseCahnged()
        {
            ItemsSourceChanged();
            ChannelPhaseChanged?.Invoke(this, new EventArgs());
        }

        private double _pointSize = 0.5d;
        /// <summary>
        /// One-shot debounce timer. The tick handler stops it after the first fire.
        /// </summary>
        private readonly DispatcherTimer _pointUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        public OxyPlot.Wpf.PlotView Plot => plot;

        public double? PhaseShift { get; set; }
        /// <summary>
        /// Every pulse phase used for pixel placement, colour binning and hit-testing goes through
        /// this, so drawing and FindPulse use the same optional PhaseShift.
        /// </summary>
        public double GetPhase(double phase) => PhaseShift.HasValue ? phase.ShiftPhase(PhaseShift.Value) : phase;


        /// <summary>
        /// The new setting does not touch the current plot. The selection polygon and its mouse and
        /// touch handlers are attached when the next model is built. Clearing _areaSeries means
        /// that model starts from the default rectangle instead of the previous points.
        /// </summary>
        public bool AllowAreaSelection
        {
            get { return _allowAreaSelection; }
            set
            {
                if (value == _allowAreaSelection)
                    return;
                if (_areaSeries != null)
                {
                    _areaSeries = null;
                }
                _allowAreaSelection = value;


            }
        }

        /// <summary>
        /// Phase windows drawn as rectangles by AddAreas. The same list is returned by Areas, and
        /// AddAreas locks on it while reading.
        /// </summary>
        private readonly List<PDArea> _areas = new List<PDArea>();

        public double? FixedMaxPPS
        {
            get => _fixedMaxPPS;
            set
            {
                if (_fixedMaxPPS == value)
                {
                    return;
                }

                _fixedMaxPPS = value;
            }
        }

        /// <summary>
        /// Stopping first makes the timer one-shot. InvalidatePlot(true) raises the model's Updated
        /// event, where UpdatePlotParameters recomputes marker size from the new PointSize.
        /// </summary>
        private void _pointUpdateTimer_Tick(object sender, EventArgs e)
        {
            _pointUpdateTimer.Stop();
            if (plot?.Model != null)
            {
                plot.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Written by each build from the data (the negation of the HF flag). It selects the Q02
        /// method, the non-symmetric sine range, the -75 amplitude floor and the dBm units.
        /// </summary>
        public bool IsUHf { get; set; }
        /// <summary>
        /// Built once per instance with 256 colours. The colour axis indexes this palette for high
        /// and low colours.
        /// </summary>
        private OxyPalette _palette = GetPalette(256);

        /// <summary>
        /// Spreads numberOfColors colours evenly across five anchor colours. Contrast gives a
        /// blue-cyan-yellow-orange-red ramp; otherwise green through yellow to dark red.
        /// </summary>
        public static OxyPalette GetPalette(int numberOfColors)
        {
            if (Contrast)
            {
                return OxyPalette.Interpolate(
                        numberOfColors,
                        OxyPlot.OxyColors.DarkBlue,
                        OxyPlot.OxyColors.Cyan,
                        OxyPlot.OxyColors.Yellow,
                        OxyPlot.OxyColors.Orange,
                        OxyPlot.OxyColors.Red);
            }

            return OxyPalette.Interpolate(
                 numberOfColors,
                 OxyPlot.OxyColors.DarkGreen,
                 OxyPlot.OxyColors.YellowGreen,
                 OxyPlot.OxyColors.Yellow,
                 OxyPlot.OxyColors.Red,
                 OxyPlot.OxyColors.DarkRed
                 );
        }

        public List<PDArea> Areas => _areas;

        /// <summary>
        /// The redraw is scheduled only in Combine mode with data loaded. In other modes the new
        /// size is used the next time the plot updates and UpdatePlotParameters runs.
        /// </summary>
        public double PointSize
        {
            get { return _pointSize; }
            set
            {
                if (_pointSize == value)
                    return;
                _pointSize = value;
                if (plot?.Model != null)
                {
                    if (Mode == PRPDMode.Combine)
                    {
                        if (ItemsSource != null)
                        {
                            _pointUpdateTimer.Stop();
                            _pointUpdateTimer.Start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Storing the flag does not rebuild. It applies from the next ItemsSourceChanged.
        /// </summary>
        public bool IsAmplitudeInNc
        {
            get { return _isAmplitudeInNc; }
            set
            {
                if (_isAmplitudeInNc == value) return;
                _isAmplitudeInNc = value;
            }
        }

        public bool PreferLogarithmicScale
        {
            get { return _preferLogarithmicScale; }
            set { _preferLogarithmicScale = value; }
        }

        public bool IsCommonScale { get; set; }

        /// <summary>
        /// Any real change rebuilds the chart immediately.
        /// </summary>
        public PRPDMode Mode
        {
            get { return _mode; }
            set
            {
                if (value == _mode)
                    return;
                _mode = value;
                ItemsSourceChanged();
            }
        }

        public Brush BorderFill
        {
            get { return (Brush)GetValue(BorderFillProperty); }
            set { SetValue(BorderFillProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Accepts IEnumerable&lt;IComplexPulse&gt; or IPdMatrix. Null clears the plot. For any
        /// other type ProcessAsync builds nothing, so the plot keeps whatever model it had.
        /// </summary>
        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }


        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PRPDControl control)
            {
                control.ItemsSourceChanged();
            }
        }

        private bool _isBurst;

        public bool IsBurst
        {
            get { return _isBurst; }
            set
            {
                if (_isBurst == value)
                    return;
                _isBurst = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Entry point for every rebuild. It raises ItemsSourceChangedEvent, issues a new session
        /// token, resets IsBurst, then either clears the plot for null or awaits ProcessAsync.
        /// Afterwards it copies the source's channel phase and trigger type into this control.
        /// Because the method is async void, all exceptions are swallowed here.
        /// </summary>
        public async void ItemsSourceChanged()
        {
            try
            {
                if (plot == null)
                    return;

                OnItemsSourceChanged();

                // A fresh token makes any ProcessAsync still running for the previous source
                // discard its result.
                _id = Guid.NewGuid();
                IsBurst = false;
                if (ItemsSource == null)
                {
                    // Both the Model property and plot.Model are cleared, and Done is still
                    // raised, so listeners see the cleared state as finished.
                    Model = null;
                    plot.Model = null;
                    plot.InvalidateVisual();
                    yUnits.Text = null;
                    OnDone();
                    return;
                }

                // Awaited so the phase and burst values below are read after the new model is in
                // place.
                await ProcessAsync(ItemsSource);

                if (ItemsSource is IEnumerable<IComplexPulse> pulses)
                {
                    // An explicitly assigned SourceChannel wins; otherwise the first pulse's owner
                    // is used.
                    IPdChannel<IComplexPulse> c = SourceChannel;
                    if (c == null)
                    {
                        var pulse = pulses.FirstOrDefault();
                        if (pulse?.Owner != null)
                        {
                            c = pulse.Owner;
                        }
                    }

                    if (c != null)
                    {
                        ChannelPhaseUser = c.ChannelPhaseUser;
                        // IsBurst is true only for a POD trigger.
                        IsBurst = c.MeasurementTrigger == MeasurementTriggerType.POD;
                    }
                }
                else  if(ItemsSource is IPdMatrix matrix)
                {
                    // Matrices carry their own user phase; assigning it here rebuilds only if it
                    // differs from what the matrix already holds.
                    ChannelPhaseUser = matrix.ChannelPhaseUser;
                }


            }
            catch { }
        }

        /// <summary>
        /// Starts as Undifined and is overwritten from the data by ProcessAsync and
        /// CreateDataModel. It selects the ScaleSettings entry, the unit texts and the scaling in
        /// GetAmp.
        /// </summary>
        private JalvaRel.Data.MeasurementType _measurementType = JalvaRel.Data.MeasurementType.Undifined;

        public JalvaRel.Data.MeasurementType MeasurementType
        {
            get { return _measurementType; }
            set { _measurementType = value; }
        }


        public event EventHandler ItemsSourceChangedEvent;
        /// <summary>
        /// Raised at the start of every rebuild, before any data is read, including when the new
        /// source is null.
        /// </summary>
        protected virtual void OnItemsSourceChanged()
        {
            ItemsSourceChangedEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Raised once a new model has been handled (even when Delayed left it uninstalled) or the
        /// source was cleared. It is not raised when a build is discarded as stale.
        /// </summary>
        public event EventHandler Done;

        private void OnDone()
        {
            Done?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// 2 in Matrix mode and 1 otherwise. It is passed to MSTagSource together with the channel
        /// number, so tags for matrix views and pulse views are stored under different keys.
        /// </summary>
        public int Mod
        {
            get
            {
                switch (Mode)
                {
                    case PRPDMode.Matrix:
                        return 2;
                }

                return 1;
            }
        }

        /// <summary>
        /// Runs on the UI thread after the worker build. A stale session id returns at once. It
        /// moves the Updated subscription, and the mouse and touch subscriptions when selection is
        /// allowed, from the old model to the new one. It installs the new model unless Delayed is
        /// set, and finally picks the Y units text.
        /// </summary>
        private void SyncNewModel(PlotModel preparedModel, Guid id)
        {
            if (_id != id)
                return;
            try
            {
                // Detaching first stops the old model's events from reaching this control after it
                // is replaced.
                if (plot.Model != null)
                {
                    plot.Model.Updated -= Model_Updated;
                    plot.Model.MouseDown -= model_MouseDown;
                    plot.Model.MouseUp -= model_MouseUp;
                    plot.Model.MouseMove -= model_MouseMove;
                    plot.Model.TouchStarted -= model_TouchStarted;
                    plot.Model.TouchCompleted -= model_TouchCompleted;
                    plot.Model.TouchDelta -= model_TouchDelta;
                }

                // The handlers are attached even when Delayed keeps the model out of the view, so
                // SetAll only has to install it.
                if (_allowAreaSelection)
                {
                    preparedModel.MouseDown += model_MouseDown;
                    preparedModel.MouseUp += model_MouseUp;
                    preparedModel.MouseMove += model_MouseMove;
                    preparedModel.TouchStarted += model_TouchStarted;
                    preparedModel.TouchCompleted += model_TouchCompleted;
                    preparedModel.TouchDelta += model_TouchDelta;
                }

                // With Delayed set, the prepared model stays only in the Model property until
                // SetAll is called. The lock statement is the whole body of this if.
                if (Delayed == false)
                    lock (_lock)
                    {
                        plot.Background = Brushes.Transparent;
                        // Applied before assignment so the first render already has clamped axes
                        // and sized markers.
                        UpdatePlotParameters(preparedModel);
                        preparedModel.Updated += Model_Updated;
                        plot.Model = preparedModel;
                    }

                OnDone();

                // Known measurement types map directly to a unit text. Otherwise an HF source
                // channel shows Ncls or mV depending on IsAmplitudeInNc, a non-HF channel shows
                // DBMs, and with no channel the Ncls/mV choice is used.
                if (ItemsSource != null)
                {
                    switch (_measurementType)
                    {
                        case JalvaRel.Data.MeasurementType.Volts:
                            yUnits.Text = Tools.Properties.Resources.Volts;
                            break;
                        case JalvaRel.Data.MeasurementType.DBuV:
                            yUnits.Text = Tools.Properties.Resources.I3Unit_dBuV;
                            break;
                        case JalvaRel.Data.MeasurementType.dBmV:
                            yUnits.Text = Tools.Properties.Resources.DBMs;
                            break;
                        case JalvaRel.Data.MeasurementType.dBmV1:
                            yUnits.Text = Tools.Properties.Resources.DBmV;
                            break;
                        case JalvaRel.Data.MeasurementType.DBdAE:
                            yUnits.Text = Tools.Properties.Resources.DBAE;
                            break;
                        case JalvaRel.Data.MeasurementType.MiliVolts:
                            yUnits.Text = Tools.Properties.Resources.mV;
                            break;
                        default:
                            if (SourceChannel != null)
                            {
                                if (SourceChannel.IsHF)
                                {
                                    yUnits.Text = IsAmplitudeInNc ? Tools.Properties.Resources.Ncls : Tools.Properties.Resources.mV;
                                }
                                else
                                {
                                    yUnits.Text = Tools.Properties.Resources.DBMs;
                                }
                            }
                            else
                            {
                                yUnits.Text = IsAmplitudeInNc ? Tools.Properties.Resources.Ncls : Tools.Properties.Resources.mV;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike most paths in this control, a failure while swapping models is shown to
                // the user.
                MessageBox.Show(ex.Message);
            }
        }

        private object _sourceItemsSource;
        /// <summary>
        /// The worker side of a rebuild. It captures the session token, sets the measurement type
        /// and optional noise filter for a matrix, builds the model on the thread pool and hands it
        /// to SyncNewModel. If the session is still current it computes the label and 50/100 Hz
        /// boxes. Finally it colours the borders from stored tags when a tag source and
        /// SourceChannel exist. All exceptions are swallowed.
        /// </summary>
        private async Task ProcessAsync(object state)
        {
            try
            {
                _sourceItemsSource = state;

                // Captured before the first await, so later comparisons with _id detect a rebuild
                // started meanwhile.
                var sessionid = _id;

                IPdMatrix matrix = state as IPdMatrix;
                var pulses = state as IEnumerable<IComplexPulse>;

                if (pulses != null || matrix != null)
                {
                    if (matrix != null)
                    {
                        _measurementType = matrix.MeasurementType;
                        var scaleSetting = ScaleSettings;
                        if (scaleSetting?.NoiseFilter == true)
                        {
                            // The filtered matrix replaces only the local reference. The chart and
                            // statistics use it, while ItemsSource, and so PPSFromItemsSource,
                            // still see the unfiltered matrix.
                            matrix = scaleSetting.FilterMatrix(matrix, _measurementType, this.GetAmpFactor());
                        }
                    }
                    // The build runs on a thread-pool thread; CreateDataModel takes _lock itself.
                    var preparedModel = await Task.Run(() => CreateDataModel(pulses, matrix));


                    // These adjustments happen after the model, axes and sine were built, so they
                    // only affect later readers of Max and _scaleBase, such as AddQuart, AddCross
                    // and a later DrawSin.
                    switch (_measurementType)
                    {
                        case JalvaRel.Data.MeasurementType.MiliVolts:
                            if (Max < 5d)
                            {
                                Max = 2;
                            }
                            break;
                        case MeasurementType.DBuV:
                        case MeasurementType.dBmV1:
                            _scaleBase = 0d;
                            break;
                    }

                    SyncNewModel(preparedModel, sessionid);


                    // Stops here when a newer rebuild began during the build, so old statistics
                    // cannot overwrite the labels of the newer source.
                    if (sessionid != _id)
                    {
                        return;
                    }

                    // Run in sequence on the UI context: first the text label, then the 50/100 Hz
                    // boxes.
                    await CalculatePDIQ02(pulses, matrix);
                    await Calculate50100(pulses, matrix);

                }



                // The search runs on a worker thread and copies its findings into locals. The
                // border and Text updates after the await run back on the UI context.
                if (MSTagSource.Current != null && SourceChannel != null)
                {
                    var select = false;
                    Brush color = default;
                    string className = default;
                    await Task.Run(() =>
                    {
                        var tagchannels = MSTagSource.Current.GetTagChannels(Mod);
                        if (tagchannels != null)
                        {
                            for (int i = 0; i < tagchannels.Length; i++)
                            {
                                if (tagchannels[i].Mod == Mod &&
                                    tagchannels[i].Channel == SourceChannel.Number)
                                {
                                    // The loop does not stop at a match, so the last matching tag
                                    // entry decides the colour and class name.
                                    select = true;
                                    color = GetClassColor(tagchannels[i].Class);
                                    if (AllowShowClassName)
                                    {
                                        className = MSTag.ClassTag.All
                                            .Where(j => j.Item1 == tagchannels[i].Class)
                                            .Select(j => j.Item2)
                                            .FirstOrDefault();
                                    }
                                }
                            }
                        }
                    });
                    // When AllowShowClassName is set, Text is replaced even if no tag matched, in
                    // which case GetTagTitle receives null.
                    if (AllowShowClassName)
                    {
                        Text = MSTagNameConverter.GetTagTitle(className);
                    }

                    // Without a match, all three borders go back to gray and the default colour is
                    // ignored.
                    Select(topBorder, select, color);
                    Select(middleBorder, select, color);
                    Select(bottomBorder, select, color);
                }



            }
            catch (Exception t)
            {

            }
        }

        /// <summary>
        /// Computes the 50/100 Hz shares on the thread pool, preferring pulses over the matrix and
        /// passing 0.3 as given. With neither input the result stays null and the boxes keep their
        /// previous state.
        /// </summary>
        public async Task Calculate50100(IEnumerable<IComplexPulse> pulses, IPdMatrix matrix)
        {
            try
            {
                PDProcessor50100.Result result = default;
                if (pulses != null)
                {
                    result = await Task.Run(() => PDProcessor50100.Calculate(pulses, 0.3));
                }
                else if (matrix != null)
                {
                    result = await Task.Run(() => PDProcessor50100.Calculate(matrix, 0.3));
                }

                if (result != null)
                {
                    Setup10050Blocks(result);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the share of activity at the base frequency and at twice that frequency. Example:
        /// Freq 50, Percent50 0.63, Percent100 0.12 gives "50 Hz: 63 %" at full opacity and "100
        /// Hz: 12 %" faded and dark blue. Both below 0.2 fades and strikes through both.
        /// </summary>
        public void Setup10050Blocks(PDProcessor50100.Result result)
        {
            try
            {
                // A null result falls back to 0 %, 0 % and 50 Hz. Those are not NaN, so the boxes
                // are shown struck through rather than hidden.
                var p50 = 0d;
                var p100 = 0d;
                var freq = 50d;

                    if (result != null)
                {
                    p50 = result.Percent50;
                    p100 = result.Percent100;
                    freq = result.Freq;
                }

                // Both boxes are hidden only when both shares are NaN. A single NaN still shows
                // both boxes, with NaN in the text.
                if (double.IsNaN(p50) && double.IsNaN(p100))
                {
                    p50Text.Visibility = Visibility.Collapsed;
                    p100Text.Visibility = Visibility.Collapsed;
                    return;
                }
                else
                {
                    p50Text.Visibility = Visibility.Visible;
                    p100Text.Visibility = Visibility.Visible;
                }

                p50Text.Text = $@"{Math.Round(freq)} {Tools.Properties.Resources.Hz}: {Math.Round(p50 * 100)} %";
                p100Text.Text = $@"{Math.Round(freq) * 2} {Tools.Properties.Resources.Hz}: {Math.Round(p100 * 100)} %";

                // Decorations are cleared on every call so repeated calls do not stack
                // strikethroughs.
                p50Text.TextDecorations.Clear();
                p100Text.TextDecorations.Clear();


                if (p50 < 0.2 && p100 < 0.2)
                {
                    p50Text.Opacity = 0.4;
                    p100Text.Opacity = 0.4;
                    p50Text.TextDecorations.Add(TextDecorations.Strikethrough);
                    p100Text.TextDecorations.Add(TextDecorations.Strikethrough);
                }
                else
                {
                    // The larger share is emphasised; on a tie the 100 Hz box wins.
                    if (p50 > p100)
                    {
                        p50Text.Opacity = 1;
                        p100Text.Opacity = 0.4;
                    }
                    else
                    {
                        p50Text.Opacity = 0.4;
                        p100Text.Opacity = 1;
                    }

                    // Only the 100 Hz box changes colour, red above 0.8. The strikethrough branch
                    // leaves its previous colour in place.
                    if (p100 > 0.8)
                    {
                        p100Text.Foreground = Brushes.DarkRed;
                    }
                    else
                    {
                        p100Text.Foreground = Brushes.DarkBlue;
                    }

                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the pulse-rate text used by the non-default label formats. Pulses go through
        /// AmpWindowCalculator with false. A matrix uses ActualPulseCount when present, otherwise
        /// the plain sum of cell counts (not divided by time). Failures and other source types give
        /// "0".
        /// </summary>
        public string PPSFromItemsSource()
        {
            try
            {
                if (ItemsSource is IEnumerable<IComplexPulse> pulses)
                {
                    var count = AmpWindowCalculator.CalculatePulseCount(pulses, false).SmartRound();
                    return count.ToString();
                }
                else if (ItemsSource is IPdMatrix matrix)
                {
                    if (matrix.ActualPulseCount.HasValue)
                    {
                        var count = ((double)matrix.ActualPulseCount.Value).SmartRound();
                        return count.ToString();
                    }

                    return matrix.Items.Sum(i => i.Count).ToString();
                }
            }
            catch { }

            return "0";
        }


        /// <summary>
        /// Fills four values on the thread pool: [0] PDI or energy, [1] Q02 or amplitude, [2] pulse
        /// count, [3] peak amplitude (NaN when unknown). [1] and [3] are then multiplied by the amp
        /// factor, and the label is formatted by measurement type. Nothing happens when
        /// DisablePdiCalcilation is set.
        /// </summary>
        private async Task CalculatePDIQ02(IEnumerable<IComplexPulse> pulses, IPdMatrix matrix)
        {
            try
            {
                if (!DisablePdiCalcilation)
                {
                    // Written inside the worker lambda and read after the await. It stays 1 unless
                    // amplitude is in Nc and at least one pulse exists, and it scales the peak in
                    // the pulse branch of the default label.
                    var sens = 1d;
                    var ret = await Task.Run(() =>
                    {
                        var d = new double[4];
                        d[3] = double.NaN;
                        if (pulses != null)
                        {
                            var first = pulses.FirstOrDefault();
                            if (first != null)
                            {
                                // The unsigned millivolt type takes the largest absolute amplitude
                                // as peak; other types take the largest signed value.
                                if (first.Owner.MeasurementType == MeasurementType.MilliVoltsUnsigned)
                                {
                                    d[3] = pulses.Max(p => Math.Abs(p.ActualAmplitude));
                                }
                                else
                                {
                                    d[3] = pulses.Max(p => p.ActualAmplitude);
                                }
                            }


                            var q02ei = 0d;

                            // UHf pulses always use the signed Q02. HF pulses use GetQ02,
                            // multiplied by the channel Sens when amplitude is in Nc.
                            if (pulses.Any() && _isAmplitudeInNc)
                            {
                                sens = pulses.First().Owner.Sens;
                                q02ei = this.IsUHf ? pulses.GetQ02Signed(false) : pulses.GetQ02() * sens;
                            }
                            else
                            {
                                q02ei = this.IsUHf ? pulses.GetQ02Signed(false) : pulses.GetQ02();
                            }

                            d[0] = pulses.Power();
                            d[1] = q02ei;

                            {
                                // Passes true here, while PPSFromItemsSource passes false for the
                                // same pulses.
                                d[2] = AmpWindowCalculator.CalculatePulseCount(pulses, true);
                            }

                            if (this.IsUHf)
                            {
                                d[0] = Math.Round(d[0]);
                            }
                        }
                        else if (matrix != null)
                        {
                            // The count starts as the measurement length, becomes the sum of cell
                            // counts when cells exist, and is replaced by ActualPulseCount times
                            // length when that is available.
                            d[2] = matrix.MeasurementLenght;

                            if (matrix.Items.Count > 0)
                            {
                                d[2] = matrix.Items.Sum(i => i.Count);

                                if (matrix.MeasurementType == MeasurementType.MilliVoltsUnsigned)
                                {
                                    // The peak is the highest occupied row mapped back to
                                    // amplitude. Example: My 64, MinAmp -10, MaxAmp 10; a cell in
                                    // row 63 gives 10 and row 0 gives -10.
                                    d[3] = matrix.Items.Max(m => Math.Abs(Scale(m.Y, 0, matrix.My - 1, matrix.MinAmp, matrix.MaxAmp)));
                                }
                                else
                                {
                                    d[3] = matrix.Items.Max(m => Scale(m.Y, 0, matrix.My - 1, matrix.MinAmp, matrix.MaxAmp));
                                }
                            }


                            if (matrix.IsHf)
                            {
                                d[0] = matrix.PDI;
                                // Q02mV outside ±1,000,000 is ignored, leaving [1] at 0. Otherwise
                                // it is divided by 1000 and, in Nc mode, multiplied by Sens.
                                if (matrix.Q02mV > -1000000 && matrix.Q02mV < 1000000)
                                {
                                    if (_isAmplitudeInNc)
                                    {
                                        d[1] = matrix.Q02mV / 1000 * matrix.Sens;
                                    }
                                    else
                                    {
                                        d[1] = matrix.Q02mV / 1000;
                                    }
                                }
                            }
                            else
                            {
                                d[0] = matrix.Energy;
                                d[1] = matrix.Amplitude;

                                // Non-HF energy is shown as a whole number.
                                d[0] = Math.Round(d[0]);
                            }


                            if (matrix.ActualPulseCount.HasValue == true)
                            {
                                // Count per second times length gives a total, so dividing by
                                // MeasurementLenght in the label yields the rate again.
                                d[2] = matrix.ActualPulseCount.Value * matrix.MeasurementLenght;
                            }


                        }
                        return d;
                    });

                    // Applied to Q02/amplitude and peak only. Energy and count are left unscaled.
                    var amp = this.GetAmpFactor();

                    ret[1] = ret[1] * amp;
                    ret[3] = ret[3] * amp;



                    // The typed units share one layout with PPSFromItemsSource for the rate. The
                    // default branch picks energy and amplitude units from IsUHf and Nc and
                    // computes the rate from [2].
                    switch (_measurementType)
                    {
                        case JalvaRel.Data.MeasurementType.Volts:
                            var ppsPulsesMv = PPSFromItemsSource();
                            labelBox.Text = $@"{Tools.Properties.Resources.PeakAmp}={ret[3].SmartRound().CheckNanText()}{Tools.Properties.Resources.Volts}    {Tools.Properties.Resources.Amplitude}={ret[1].SmartRound()}{Tools.Properties.Resources.Volts}    {Tools.Properties.Resources.PulsePerSec}={ppsPulsesMv}";
                            break;
                        case JalvaRel.Data.MeasurementType.MiliVolts:
                            var ppsPulses = PPSFromItemsSource();
                            labelBox.Text = $@"{Tools.Properties.Resources.PeakAmp}={ret[3].SmartRound().CheckNanText()}{Tools.Properties.Resources.mV}    {Tools.Properties.Resources.Amplitude}={ret[1].SmartRound()}{Tools.Properties.Resources.mV}    {Tools.Properties.Resources.PulsePerSec}={ppsPulses}";
                            break;
                        case JalvaRel.Data.MeasurementType.dBmV1:
                            var ppsPulses2 = PPSFromItemsSource();
                            labelBox.Text = $@"{Tools.Properties.Resources.PeakAmp}={ret[3].SmartRound().CheckNanText()}{Tools.Properties.Resources.DBmV}    {Tools.Properties.Resources.Amplitude}={ret[1].SmartRound()}{Tools.Properties.Resources.DBmV}    {Tools.Properties.Resources.PulsePerSec}={ppsPulses2}";
                            break;
                        case JalvaRel.Data.MeasurementType.DBuV:
                            var ppsPulses3 = PPSFromItemsSource();
                            labelBox.Text = $@"{Tools.Properties.Resources.PeakAmp}={ret[3].SmartRound().CheckNanText()}{"dBµV"}    {Tools.Properties.Resources.Amplitude}={ret[1].SmartRound()}{"dBµV"}    {Tools.Properties.Resources.PulsePerSec}={ppsPulses3}";
                            break;
                        case JalvaRel.Data.MeasurementType.DBdAE:
                            var ppsPulses4 = PPSFromItemsSource();
                            labelBox.Text = $@"{Tools.Properties.Resources.PeakAmp}={ret[3].SmartRound().CheckNanText()}{Tools.Properties.Resources.DBAE}    {Tools.Properties.Resources.Amplitude}={ret[1].SmartRound()}{Tools.Properties.Resources.DBAE}    {Tools.Properties.Resources.PulsePerSec}={ppsPulses4}";
                            break;
                        default:
                            string unit = Tools.Properties.Resources.MWT;
                            string amplitudeUnits = _isAmplitudeInNc ? Tools.Properties.Resources.Ncls : this.GetUnits();
                            string energyUnits;

                            if (IsUHf)
                            {
                                energyUnits = Tools.Properties.Resources.Energy;

                                // A zero UHf amplitude is shown as -75, the same floor used for
                                // the UHf static range and the initial _scaleBase.
                                if (ret[1] == 0d)
                                {
                                    ret[1] = -75d;
                                }

                                unit = Tools.Properties.Resources.MKWT;
                                amplitudeUnits = Tools.Properties.Resources.DBMs;
                            }
                            else
                            {
                                energyUnits = Tools.Properties.Resources.Pdi;
                            }

                            var imatrix = ItemsSource as IPdMatrix;
                            if (imatrix != null)
                            {
                                // For a matrix the rate is [2] divided by MeasurementLenght,
                                // followed by that length as a time span. Example:
                                // ActualPulseCount 12.5 and length 4 give [2] 50, a rate of 12.5
                                // and "(00:00:04)".
                                if (imatrix.IsHf == true &&
                                    IsAmplitudeInNc)
                                {
                                    ret[3] *= imatrix.Sens;
                                }

                                labelBox.Text = $@"{Tools.Properties.Resources.PeakAmp}={ret[3].SmartRound().CheckNanText()} {amplitudeUnits}    {energyUnits}={ret[0].SmartRound()}{unit}    {Tools.Properties.Resources.Amplitude}={ret[1].SmartRound()}{amplitudeUnits}    {Tools.Properties.Resources.PulsePerSec}={(ret[2] / imatrix.MeasurementLenght).SmartRound()} ({TimeSpan.FromSeconds(imatrix.MeasurementLenght)})";
                            }
                            else
                            {
                                // For pulses the rate divides by the owning channel's
                                // MeasureLength, rounded to 2 decimals. The divisor stays 1 when
                                // no owner is found.
                                ret[3] *= sens;
                                double periodLenght = 1;

                                if (ItemsSource is IEnumerable<IComplexPulse> pcItems)
                                {
                                    var first = pcItems?.FirstOrDefault();
                                    if (first?.Owner != null)
                                    {
                                        periodLenght = first.Owner.MeasureLength;
                                    }
                                }

                                labelBox.Text = $@"{Tools.Properties.Resources.PeakAmp}={ret[3].SmartRound().CheckNanText()}{amplitudeUnits}    {energyUnits}={ret[0].SmartRound()}{unit}    {Tools.Properties.Resources.Amplitude}={ret[1].SmartRound()}{amplitudeUnits}    {Tools.Properties.Resources.PulsePerSec}={Math.Round(ret[2] / periodLenght, 2)}";
                            }


                            break;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private static string FormatPulseCount(double value)
        {
            if (value >= 10000)
            {
                return value.ToString("G2");
            }

            return value.ToString();
        }

        private bool _disablePdiCalcilation;
        public bool DisablePdiCalcilation { get => _disablePdiCalcilation; set => _disablePdiCalcilation = value; }

        /// <summary>
        /// Every model update re-applies the axis guards and marker sizing below.
        /// </summary>
        private void Model_Updated(object sender, EventArgs e)
        {
            UpdatePlotParameters(plot.Model);
        }

        /// <summary>
        /// Resets the phase axis if it was zoomed or panned past 0–360. Resets the amplitude axis
        /// if its span is more than ten times Max − Min. Sizes scatter markers from the plot's
        /// average side divided by (60 / PointSize). Example: 600×400 plot, PointSize 0.5 gives 500
        /// / 120 = 4.167 marker size and bin size (int)(5.0004) = 5.
        /// </summary>
        private void UpdatePlotParameters(PlotModel model)
        {
            try
            {
                if (model != null)
                {
                    if (model.DefaultXAxis != null)
                    {
                        if (model.DefaultXAxis.ActualMaximum > 360 || model.DefaultXAxis.ActualMinimum < 0)
                        {
                            model.DefaultXAxis.Reset();
                        }
                    }
                    if (model.DefaultYAxis != null)
                    {
                        var actualDiff = Math.Abs(model.DefaultYAxis.ActualMaximum - model.DefaultYAxis.ActualMinimum);
                        var neededDiff = Math.Abs(Max - Min);
                        // Example: Max − Min 10 with a shown span of 150 resets the axis; a span
                        // of 90 is kept.
                        if ((actualDiff != neededDiff) &&
                           actualDiff > neededDiff * 10)
                        {
                            model.DefaultYAxis.Reset();
                        }
                    }
                    foreach (var i in model.Series.OfType<ScatterSeries>(
                    ))
                    {
                        var ms = Math.Round(
                            (plot.ActualWidth + plot.ActualHeight) / 2
                            / (MINPOINTDISTANCE_TOUCH / PointSize), 3);

                        var binSize = (int)(ms * 1.2);
                        // Before layout ActualWidth and ActualHeight are 0, so ms is 0 and the
                        // existing sizes are kept.
                        if (ms != i.MarkerSize && ms > 0)
                        {
                            i.MarkerSize = ms;
                        }

                        if (i.BinSize != binSize && binSize > 0)
                        {
                            i.BinSize = binSize;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Colour axis maximum used when FixedMaxPPS is not set.
        /// </summary>
        private double? _forceMaxCount;

        /// <summary>
        /// Linear map from [min, max] to [minScale, maxScale], clamped to that range. A NaN or
        /// infinite result, as when min equals max, returns minScale. Example: Scale(90, 0, 360, 0,
        /// 511) gives 127.75, and Scale(400, 0, 360, 0, 511) gives 511.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var s = (minScale + (value - min) / (max - min) * (maxScale - minScale));
            if (double.IsNaN(s) || double.IsInfinity(s))
            {
                return minScale;
            }
            if (s < minScale)
            {
                return minScale;
            }
            if (s > maxScale)
            {
                return maxScale;
            }
            return s;
        }

        /// <summary>
        /// Created by each build. The matrix and pulse drawing paths raise its Minimum to MinCount
        /// afterwards.
        /// </summary>
        public LinearColorAxis ColorAxis { get; set; }

        public ScatterSeries Scatter { get; set; }

        /// <summary>
        /// The most recently built model. It can differ from plot.Model when Delayed is set or a
        /// build was discarded, and SetAll installs it.
        /// </summary>
        public PlotModel Model { get; set; }

        /// <summary>
        /// Largest and smallest accumulated cell weight from the last build, in pulses per second
        /// of measurement. Each build resets them to 0.
        /// </summary>
        public double MaxCount { get; set; } = 0d;

        public double MinCount { get; set; } = 0d;

        /// <summary>
        /// When true, SyncNewModel leaves the built model out of the view until SetAll is called.
        /// </summary>
        public bool Delayed { get; set; }

        /// <summary>
        /// Installs Model into the view under the lock, moving the Updated handler from the old
        /// model. Mouse and touch handlers were already attached by SyncNewModel, so they are not
        /// touched here.
        /// </summary>
        public void SetAll()
        {
            lock (_lock)
            {
                if (plot.Model != null)
                {
                    plot.Model.Updated -= Model_Updated;
                    plot.Model = null;
                    plot.InvalidateVisual();
                }

                if (Model != null)
                {
                    plot.Background = Brushes.Transparent;
                    UpdatePlotParameters(Model);
                    plot.Model = Model;
                    plot.Model.Updated += Model_Updated;
                }
            }
        }

        /// <summary>
        /// Amplitude range found by the last build. AddSelectionArea, AddQuart, AddCross, GetY and
        /// the Y-axis reset in UpdatePlotParameters read it.
        /// </summary>
        public double Max { get; set; } = 0d;

        public double Min { get; set; } = 0d;

        /// <summary>
        /// Reset to false at the start of each build and set when the build finds matrix cells or
        /// pulses.
        /// </summary>
        public bool HasData { get; set; }

        /// <summary>
        /// Turns a pulse count into a rate per second. Example: a length of 2 gives 0.5 per pulse.
        /// A zero length gives weight 1 instead of dividing by zero.
        /// </summary>
        public static double GetPuleWeight(double measurementLenght)
        {
            if (measurementLenght == 0)
            {
                return 1;
            }

            return 1d / measurementLenght;
        }

        /// <summary>
        /// Unsigned millivolt pulses are multiplied by the channel Sens in Nc mode, or by 1000
        /// otherwise; other types are used as they are. Clamping applies only when both bounds are
        /// given. Example: 0.004 unsigned, not Nc, gives 4, and with bounds -5..5 it stays 4.
        /// </summary>
        public double GetAmp(IComplexPulse pulse, double? min = default, double? max = default)
        {
            double p;
            if (_measurementType == JalvaRel.Data.MeasurementType.MilliVoltsUnsigned && _isAmplitudeInNc)
            {
                p = pulse.ActualAmplitude * pulse.Owner.Sens;
            }
            else if (_measurementType == JalvaRel.Data.MeasurementType.MilliVoltsUnsigned)
            {
                p = pulse.ActualAmplitude * 1000;
            }
            else
            {
                p = pulse.ActualAmplitude;
            }

            if (min.HasValue && max.HasValue)
            {
                if (p < min.Value)
                {
                    return min.Value;
                }

                if (p > max.Value)
                {
                    return max.Value;
                }
            }

            return p;

        }

        /// <summary>
        /// Lower base for the dBmV sine range in DrawSin. Non-HF matrices set it from MinAmp, and
        /// UHf pulse lists set it from the owner's ScaleBase.
        /// </summary>
        private double _scaleBase = -75;
        public double? ForceMaxCount { get => _forceMaxCount; set => _forceMaxCount = value; }

        /// <summary>
        /// Runs on a worker thread under _lock and returns the new Model, which is also kept in the
        /// property. It resets counts, filters pulses, adds colour, amplitude and phase axes, then
        /// draws either the matrix heat map or the pulses, and finally adds the selection polygon.
        /// </summary>
        public PlotModel CreateDataModel(IEnumerable<IComplexPulse> pulses, IPdMatrix pdMatrix)
        {
            lock (_lock)
            {
                HasData = false;

                MaxCount = 0d;
                MinCount = 0d;

                IComplexPulse[] filtered = null;
                {
                    // The first pulse decides the measurement type for the whole list. A null or
                    // empty list leaves filtered null, so in pulse modes only the axes are drawn,
                    // with no sine.
                    var first = pulses?.FirstOrDefault();
                    if (first != null)
                    {
                        _measurementType = first.Owner.MeasurementType;

                        if (ScaleSettings?.NoiseFilter == true)
                        {
                            // A null from the filter also leaves filtered null. An empty result
                            // still reaches DrawPulses, which then draws a -1..1 sine.
                            filtered = ScaleSettings.FilterPulses(pulses, this.GetAmpFactor())?.ToArray();
                        }
                        else
                        {
                            filtered = pulses as IComplexPulse[] ?? pulses.ToArray();
                        }
                    }
                }

                // A NaN left margin lets OxyPlot size the left margin itself, while the negative
                // top and right margins pull the plot area outward.
                Model = new PlotModel { PlotMargins = new OxyThickness(double.NaN, -2.5, -2.5, 15) };
                Model.PlotAreaBackground = OxyColors.WhiteSmoke;
                Model.Background = OxyColors.White;


                // Position None keeps the colour axis out of the layout. HighColor makes cells
                // above the maximum use the top palette colour.
                ColorAxis = new LinearColorAxis { Position = AxisPosition.None, Palette = _palette };
                ColorAxis.HighColor = _palette.Colors[_palette.Colors.Count - 1];
                // Outside Combine mode, cells below the minimum, including empty heat-map cells
                // once the minimum is raised to MinCount, are drawn transparent.
                if (Mode == PRPDMode.Combine)
                {
                    ColorAxis.LowColor = _palette.Colors[0];
                }
                else
                {
                    ColorAxis.LowColor = OxyColors.Transparent;
                }


                ColorAxis.Minimum = 0d;

                // FixedMaxPPS wins over ForceMaxCount. With neither set, OxyPlot derives the
                // maximum from the data.
                if (FixedMaxPPS.HasValue)
                {
                    ColorAxis.Maximum = Math.Max(FixedMaxPPS.Value, 1);
                }
                else if (ForceMaxCount.HasValue)
                {
                    ColorAxis.Maximum = ForceMaxCount.Value;
                }
                ColorAxis.IsAxisVisible = false;

                ColorAxis.Title = Tools.Properties.Resources.Count;
                ColorAxis.TitleFontSize = 1d;
                ColorAxis.TitleColor = OxyColors.Transparent;

                Model.Axes.Add(ColorAxis);


                Axis pulseAxis = null;


                // A log axis needs Combine mode, the preference, and at least one pulse whose
                // device attributes prefer a log scale.
                if (Mode == PRPDMode.Combine)
                {
                    if (_preferLogarithmicScale && pulses != null && pulses.Any(p => p.Owner?.Owner?.Attributes.PreferLogarithmicScale == true))
                    {
                        pulseAxis = new BipolarLogAxis();
                    }
                    else
                    {
                        pulseAxis = new LinearAxis();
                    }
                }
                else
                {
                    pulseAxis = new LinearAxis();
                }

                // The amplitude title is kept but made invisible: zero font size, zero clipping
                // length and transparent colour.
                pulseAxis.TitleClippingLength = 0;
                pulseAxis.TitleFontSize = 0;

                pulseAxis.Position = AxisPosition.Left;
                pulseAxis.MajorGridlineStyle = LineStyle.Solid;
                pulseAxis.MinorGridlineStyle = LineStyle.Solid;
                pulseAxis.MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211);
                pulseAxis.TextColor = OxyColors.Red;
                pulseAxis.Title = Tools.Properties.Resources.Amplitude;
                pulseAxis.TitleFontSize = 0d;
                pulseAxis.TitleColor = OxyColors.Transparent;
                pulseAxis.TickStyle = TickStyle.Inside;


                Model.Axes.Add(pulseAxis);


                // The phase axis is fixed to 0–360° with majors every 45° and minors every 15°,
                // each label followed by a degree sign.
                var phaseAxis = new LinearAxis
                {
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                    Position = AxisPosition.Bottom,
                    AxisTitleDistance = 0d,
                    TextColor = OxyColors.Blue,
                    Title = Tools.Properties.Resources.Phase,
                    TitleFontSize = 1d,


                    TitleColor = OxyColors.Transparent,
                    TickStyle = TickStyle.Inside,
                    Minimum = 0,
                    Maximum = 360,
                    MajorStep = 45,
                    MinorStep = 15,
                    StringFormat = $"#°"
                };
                Model.Axes.Add(phaseAxis);

                // The matrix is drawn only in Matrix mode. A pulse list in Matrix mode falls
                // through to DrawPulses.
                if (Mode == PRPDMode.Matrix && pdMatrix != null)
                {
                    _measurementType = pdMatrix.MeasurementType;

                    double amp = this.GetAmpFactor();

                    if (pdMatrix.Items.Count > 0)
                    {
                        // Phase windows are drawn only when the matrix has cells.
                        AddAreas();


                        if (!pdMatrix.IsHf)
                        {
                            _scaleBase = pdMatrix.MinAmp;
                        }
                        HasData = true;
                        var mx = pdMatrix.Mx;
                        var my = pdMatrix.My;

                        IsUHf = !pdMatrix.IsHf;
                        // Seeded with opposite extremes so the first cell sets each of them.
                        Min = double.MaxValue;
                        Max = double.MinValue;
                        MinCount = double.MaxValue;
                        MaxCount = double.MinValue;
                        // Cells are centred and not interpolated. The Y range is the matrix
                        // amplitude range, multiplied by Sens for HF in Nc mode and by the amp
                        // factor otherwise.
                        HeatMapSeries series = new HeatMapSeries
                        {
                            TrackerFormatString = @"{1}: {2:0}°
{3}: {4:0.0000}" + this.GetUnits() + @"
" + Tools.Properties.Resources.Count + ": {6:0.000}",
                            Interpolate = false,


                            CoordinateDefinition = HeatMapCoordinateDefinition.Center,

                            Data = new double[mx, my],
                            X0 = 0,
                            X1 = 360,
                            Y0 = IsAmplitudeInNc && pdMatrix.IsHf ? pdMatrix.MinAmp * pdMatrix.Sens : pdMatrix.MinAmp * amp,
                            Y1 = IsAmplitudeInNc && pdMatrix.IsHf ? pdMatrix.MaxAmp * pdMatrix.Sens : pdMatrix.MaxAmp * amp
                        };

                        double puleWeight = GetPuleWeight(pdMatrix.MeasurementLenght);

                        double positivePDI = 0;

                        double negativePDI = 0;

                        // The channel shift, any additional shift and the move from the channel
                        // phase to the user phase are combined from 0, then turned into a column
                        // offset. Example: mx 128 and a total of 90° give Scale(90, 0, 360, 0,
                        // 127) = 31.75, rounded to 32 columns.
                        double phase = 0d;
                        {
                            phase = phase.ShiftPhase(pdMatrix.ChannelShift);
                            if (pdMatrix.AdditionalShift.HasValue)
                            {
                                phase = phase.ShiftPhase(pdMatrix.AdditionalShift.Value);
                            }
                            if (pdMatrix.ChannelPhaseUser != pdMatrix.ChannelPhase)
                            {
                                phase = phase.ShiftPhase(pdMatrix.ChannelPhase, pdMatrix.ChannelPhaseUser);
                            }
                        }
                        var shift = (int)Math.Round(Scale(phase, 0, 360, 0, mx - 1));

                        foreach (var i in pdMatrix.Items)
                        {
                            double valueY = Scale(i.Y, 0, my - 1, pdMatrix.MinAmp, pdMatrix.MaxAmp);
                            // Shifted columns wrap around the phase axis. Example: X 120 with
                            // shift 32 and mx 128 gives 152 % 128 = 24.
                            var x = (i.X + shift) % mx;
                            if (x < 0)
                            {
                                x += mx;
                            }
                            if (x > mx - 1)
                            {
                                x = mx - 1;
                            }

                            double weight = i.Count * puleWeight;

                            var y = i.Y;
                            if (pdMatrix.My != my)
                            {
                                y = (int)Math.Round(Scale(i.Y, 0, pdMatrix.My - 1, 0, my - 1));
                            }


                            // Each cell holds the rate-weighted count, and items landing on the
                            // same cell add up.
                            series.Data[x, y] += weight;

                            // valueY stays in matrix units (or Sens units) here. Min and Max are
                            // multiplied by the amp factor only after all cells are read.
                            if (IsAmplitudeInNc && pdMatrix.IsHf)
                            {
                                valueY *= pdMatrix.Sens;
                            }

                            Min = Math.Min(Min, valueY);
                            Max = Math.Max(Max, valueY);

                            MaxCount = Math.Max(MaxCount, series.Data[x, y]);

                            // MinCount follows each cell's value right after each addition, so it
                            // can record a partial sum of a cell that grows later.
                            if (MinCount > 0)
                            {
                                MinCount = Math.Min(MinCount, series.Data[x, y]);
                            }
                            else
                            {
                                MinCount = series.Data[x, y];
                            }

                            // Positive and negative charge are summed separately, weighted by
                            // count. The larger side decides the sign of the Q02 line below.
                            if (pdMatrix.IsHf)
                            {
                                if (valueY < 0)
                                {
                                    negativePDI += Math.Abs(valueY) * i.Count;
                                }
                                else
                                {
                                    positivePDI += valueY * i.Count;
                                }
                            }
                        }

                        var amplitudeRange = Math.Abs(Max - Min);

                        // Fraction of amplitude rows that hold any data. Example: 20 distinct rows
                        // out of My 64 gives 0.3125.
                        var heightsMask = pdMatrix.Items.Select(i => i.Y).Distinct().Count();
                        var currentFill = heightsMask / (double)pdMatrix.My;

                        // By default a reconstructed matrix with data and an amplitude range above
                        // 0.05 times the amp factor is compressed into fewer rows.
                        var isResized = MaxCount > 0 && pdMatrix.Reconstructed == true && amplitudeRange > 0.05 * amp;

                        var heightCount = 64;

                        // This flag replaces that rule: compress only when under 35 % of rows are
                        // used, with at least 16 rows.
                        if (pdMatrix.RearrangePrpdAtDisplay)
                        {
                            isResized = currentFill < 0.35;
                            heightCount = 16;
                        }


                        // When no rule applied and no log conversion was done, horizontal stripes
                        // in the data also trigger compression. The reported repeat count can
                        // lower the row target to no less than 16.
                        if (!isResized && !pdMatrix.LogarithmicConversionApplied)
                        {
                            isResized = CommonPRPDUtils.HasHorizontalStripes(series.Data, out var maxRepeatCount);
                            if (maxRepeatCount < heightCount)
                            {

                                heightCount = Math.Max(maxRepeatCount, 16);
                            }
                        }


                        if (isResized && !pdMatrix.LogarithmicConversionApplied)
                        {
                            // The new row count is the larger of 75 % of the used rows and the row
                            // target. Example: 20 used rows give 15, so a target of 16 wins. Each
                            // non-empty cell is re-binned by its amplitude between Min and Max,
                            // and counts are recomputed.
                            var data = new double[mx, (int)Math.Max(Math.Round(heightsMask * 0.75), heightCount)];

                            var maxY = data.GetLength(1) - 1;


                            MinCount = double.MaxValue;
                            MaxCount = double.MinValue;
                            for (int x = 0; x < mx; x++)
                            {
                                for (int y = 0; y < my; y++)
                                {
                                    if (series.Data[x, y] > 0)
                                    {
                                        var val0 = Scale(y, 0, my - 1, pdMatrix.MinAmp, pdMatrix.MaxAmp);
                                        double val1;
                                        {

                                            val1 = Scale(val0, Min, Max, 0, maxY);

                                        }

                                        int yy = (int)Math.Round(val1);

                                        data[x, yy] += series.Data[x, y];

                                        MaxCount = Math.Max(MaxCount, data[x, yy]);
                                        if (MinCount > 0)
                                        {
                                            MinCount = Math.Min(MinCount, data[x, yy]);
                                        }
                                        else
                                        {
                                            MinCount = data[x, yy];
                                        }
                                    }
                                }
                            }

                            series.Data = data;

                            // When every cell has the same amplitude on a non-UHf matrix, the
                            // range becomes symmetric. Example: Min = Max = 3 gives -3..3.
                            if (Min == Max && IsUHf == false)
                            {
                                var max = Math.Max(Math.Abs(Min), Math.Abs(Max));
                                Max = max;
                                Min = -max;
                            }

                            series.Y0 = Min * amp;
                            series.Y1 = Max * amp;

                        }

                        Min *= amp;
                        Max *= amp;

                        // The heat map and Q02 line are added only when some cell has a positive
                        // weight.
                        if (MaxCount > 0 && Model != null)
                        {
                            Model.Series.Add(series);

                            if (pdMatrix.IsHf)
                            {
                                // The HF Q02 line is Q02mV divided by 1000, with its sign flipped
                                // when positive charge outweighs negative. It is then scaled by
                                // Sens in Nc mode, or by the amp factor otherwise.
                                var q02v = (pdMatrix.Q02mV / 1000);

                                if (positivePDI > negativePDI)
                                {
                                    q02v *= -1;
                                }

                                Model?.Annotations?.Add(GetQ02Line(IsAmplitudeInNc && pdMatrix.IsHf ? q02v * pdMatrix.Sens : q02v * amp));
                            }
                            else
                            {
                                {
                                    Model?.Annotations?.Add(GetQ02Line(pdMatrix.Amplitude * amp));
                                }
                                
                            }
                        }

                        // Raising the minimum maps the weakest occupied cell to the first palette
                        // colour and leaves empty cells at LowColor.
                        if (MinCount > 0)
                        {
                            ColorAxis.Minimum = MinCount;
                        }

                        DrawSin(Min, Max);
                    }
                    else
                    {
                        // An empty matrix still gets axes and a sine spanning its amplitude range.
                        Min = pdMatrix.MinAmp * amp;
                        Max = pdMatrix.MaxAmp * amp;

                        DrawSin(Min, Max);
                    }
                }
                else if (filtered != null)
                {
                    if (filtered != null && filtered.Length > 0)
                    {
                        _measurementType = filtered[0].Owner.MeasurementType;
                    }
                    DrawPulses(filtered);
                }



                // The polygon is rebuilt on each new model, keeping the previous points if any.
                if (_allowAreaSelection)
                    AddSelectionArea(Model);


                return Model;
            }
        }

        /// <summary>
        /// The current selection polygon. AddSelectionArea carries its points from one model to the
        /// next.
        /// </summary>
        private AreaSeries _areaSeries;
        public AreaSeries CurrentSelectionArea => _areaSeries;

        /// <summary>
        /// Removes the polygon from Model and forgets it, so the next build starts from the default
        /// rectangle.
        /// </summary>
        public void ClearSelectionArea()
        {
            if (_areaSeries == null || Model == null)
                return;
            Model.Series.Remove(_areaSeries);
            _areaSeries = null;
        }

        /// <summary>
        /// Keeps the user's polygon across rebuilds by copying its points into a fresh series.
        /// Without earlier points it creates a rectangle over the full phase range and the data
        /// range widened by 5 %. Example: Min -10 and Max 10 give -10.5..10.5; Min 2 and Max 8 give
        /// 1.9..8.4.
        /// </summary>
        private void AddSelectionArea(PlotModel model)
        {
            try
            {
                DataPoint[] points = null;
                if (_areaSeries != null)
                {
                    points = _areaSeries.Points.ToArray();
                }

                _areaSeries = new AreaSeriesSelect
                {
                    Color = OxyColors.Green,
                    Fill = OxyColor.FromArgb(24, 0, 0, 255),
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 10,
                    MarkerStroke = OxyColors.White,
                    MarkerFill = OxyColors.SkyBlue,
                    StrokeThickness = 0,
                    MarkerStrokeThickness = 1.5
                };

                if (points == null)
                {
                    var min = Min - Math.Abs(Min) * 0.05d;
                    var max = Max + Math.Abs(Max) * 0.05d;
                    _areaSeries.Points.Add(new DataPoint(MIN_FILTER_PHASE, min));
                    _areaSeries.Points.Add(new DataPoint(MIN_FILTER_PHASE, max));
                    _areaSeries.Points.Add(new DataPoint(MAX_FILTER_PHASE, max));
                    _areaSeries.Points.Add(new DataPoint(MAX_FILTER_PHASE, min));
                }
                else
                {
                    _areaSeries.Points.AddRange(points);
                }

                model.Series.Add(_areaSeries);
            }
            catch { }
        }

        private int? _areaPointIndex = null;

        /// <summary>
        /// Vertices are clamped just inside 0 and 360 by CheckPhase, so they never sit exactly on
        /// the axis ends.
        /// </summary>
        private const double MIN_FILTER_PHASE = 0.0001;
        private const double MAX_FILTER_PHASE = 359.9999;
        /// <summary>
        /// Time of the last accepted touch move, used to throttle dragging.
        /// </summary>
        private DateTime _lastAreaMoved;

        /// <summary>
        /// Moves the held vertex at most once every 0.1 s. Events in between are still marked
        /// handled so the plot does not pan underneath.
        /// </summary>
        private void model_TouchDelta(object sender, OxyTouchEventArgs e)
        {
            try
            {
                if ((_areaSeries == null) || !_areaPointIndex.HasValue)
                    return;

                if ((DateTime.Now - _lastAreaMoved).TotalSeconds < 0.1d)
                {
                    e.Handled = true;
                    return;
                }

                DataPoint point = _areaSeries.InverseTransform(e.Position);
                _areaSeries.Points[_areaPointIndex.Value] = new DataPoint(CheckPhase(point.X), point.Y);

                _lastAreaMoved = DateTime.Now;
                plot.InvalidatePlot(false);
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Releases the vertex and reports the polygon through Filtered. The touch flag is cleared
        /// in finally, even on an early return or an exception.
        /// </summary>
        private void model_TouchCompleted(object sender, OxyTouchEventArgs e)
        {
            try
            {
                if ((_areaSeries == null) || !_areaPointIndex.HasValue)
                    return;
                _areaPointIndex = null;
                OnFiltered(_areaSeries.Points.Select(p => new Point(p.X, p.Y)));
                e.Handled = true;

            }
            catch { }
            finally
            {
                _isTouchStarted = false;
            }
        }

        /// <summary>
        /// While set, the mouse handlers ignore their events, so a touch gesture cannot also drive
        /// the polygon through mouse events.
        /// </summary>
        private bool _isTouchStarted;

        /// <summary>
        /// Grabs the vertex nearest the touch, provided one lies within 60 screen pixels. Otherwise
        /// the touch is left to the plot.
        /// </summary>
        private void model_TouchStarted(object sender, OxyTouchEventArgs e)
        {
            _isTouchStarted = true;
            try
            {
                if (_areaSeries == null)
                    return;
                DataPoint point = _areaSeries.InverseTransform(e.Position);
                if (!_areaSeries.Points.Any(p => DistanseToAreaPoint(p, point) < MINPOINTDISTANCE_TOUCH))
                    return;
                DataPoint current = _areaSeries.Points.OrderBy(p => DistanseToAreaPoint(p, point)).First();
                _areaPointIndex = _areaSeries.Points.IndexOf(current);
                _areaSeries.LineStyle = LineStyle.DashDot;
                _lastAreaMoved = DateTime.Now;
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Drags the held vertex while the left button is down and removes quadrant overlays that
        /// no longer match. If the button is already up, the move is handled as a mouse-up so the
        /// vertex is released.
        /// </summary>
        private void model_MouseMove(object sender, OxyMouseEventArgs e)
        {
            try
            {
                if ((_areaSeries == null) || !_areaPointIndex.HasValue || _isTouchStarted)
                    return;
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    DataPoint point = _areaSeries.InverseTransform(e.Position);
                    _areaSeries.Points[_areaPointIndex.Value] = new DataPoint(CheckPhase(point.X), point.Y);
                    ClearQuart();
                    plot.InvalidatePlot(false);
                    e.Handled = true;
                }
                else
                    HandleMouseUp(e);
            }
            catch { }
        }

        private void model_MouseUp(object sender, OxyMouseEventArgs e)
        {
            if (_isTouchStarted)
            {
                return;
            }
            HandleMouseUp(e);
        }

        /// <summary>
        /// Both points are turned into screen coordinates, so the grab distances are in pixels
        /// whatever the axis scales are.
        /// </summary>
        private double DistanseToAreaPoint(DataPoint x, DataPoint y)
        {
            if (_areaSeries == null) return double.MaxValue;
            var xp = _areaSeries.Transform(x);
            var yp = _areaSeries.Transform(y);
            return xp.DistanceTo(yp);
        }

        /// <summary>
        /// Only the left button grabs, with a 50 pixel reach, smaller than the 60 used for touch.
        /// </summary>
        private void model_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                if (_areaSeries == null || _isTouchStarted)
                {
                    return;
                }
                var point = _areaSeries.InverseTransform(e.Position);


                if (e.ChangedButton == OxyMouseButton.Left)
                {
                    if (!_areaSeries.Points.Any(p => DistanseToAreaPoint(p, point) < MINPOINTDISTANCE))
                        return;
                    var item = _areaSeries.Points.OrderBy(p => DistanseToAreaPoint(p, point)).First();
                    _areaPointIndex = _areaSeries.Points.IndexOf(item);
                    _areaSeries.LineStyle = LineStyle.DashDot;
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the overlays tagged QUART from the displayed model.
        /// </summary>
        private void ClearQuart()
        {
            if (plot.Model == null)
            {
                return;
            }

            foreach (var a in plot.Model.Annotations.Where(i => (i.Tag as string) == QUARTPOLYKEY).ToArray())
            {
                plot.Model.Annotations.Remove(a);
            }
        }

        /// <summary>
        /// Draws one quadrant outline when selection is enabled. 1 and 2 cover 0–180° and 180–360°
        /// from 0 up to Max; 3 and 4 cover the same phases from 0 down to Min. Zero or negative
        /// values only clear; any other positive value adds an outline with no points.
        /// </summary>
        public void AddQuart(int quart, string text)
        {
            try
            {
                if (!_allowAreaSelection || plot.Model == null)
                {
                    return;
                }

                ClearQuart();

                if (quart > 0)
                {
                    var poly = new PolygonAnnotation
                    {
                        Text = text,
                        StrokeThickness = 2,
                        TextColor = OxyColors.Red,
                        Stroke = OxyColor.FromAColor(128, OxyColors.Red),
                        Fill = OxyColors.Transparent,
                        Tag = QUARTPOLYKEY,
                    };

                    var defaultAmp = 0;
                    switch (quart)
                    {
                        case 1:
                            {
                                poly.Points.Add(new DataPoint(0, defaultAmp));
                                poly.Points.Add(new DataPoint(0, Max));
                                poly.Points.Add(new DataPoint(180, Max));
                                poly.Points.Add(new DataPoint(180, defaultAmp));
                                poly.Points.Add(new DataPoint(0, defaultAmp));
                            }
                            break;
                        case 2:
                            {
                                poly.Points.Add(new DataPoint(180, defaultAmp));
                                poly.Points.Add(new DataPoint(180, Max));
                                poly.Points.Add(new DataPoint(360, Max));
                                poly.Points.Add(new DataPoint(360, defaultAmp));
                                poly.Points.Add(new DataPoint(180, defaultAmp));
                            }
                            break;
                        case 3:
                            {
                                poly.Points.Add(new DataPoint(0, defaultAmp));
                                poly.Points.Add(new DataPoint(0, Min));
                                poly.Points.Add(new DataPoint(180, Min));
                                poly.Points.Add(new DataPoint(180, defaultAmp));
                                poly.Points.Add(new DataPoint(0, defaultAmp));
                            }
                            break;
                        case 4:
                            {
                                poly.Points.Add(new DataPoint(180, defaultAmp));
                                poly.Points.Add(new DataPoint(180, Min));
                                poly.Points.Add(new DataPoint(360, Min));
                                poly.Points.Add(new DataPoint(360, defaultAmp));
                                poly.Points.Add(new DataPoint(180, defaultAmp));
                            }
                            break;
                    }

                    plot.Model.Annotations.Add(poly);
                }

                plot.InvalidatePlot(true);
            }
            catch { }
        }

        /// <summary>
        /// Releases the held vertex and sends the polygon, as phase and amplitude points, to
        /// Filtered listeners.
        /// </summary>
        private void HandleMouseUp(OxyMouseEventArgs e)
        {
            try
            {
                if ((_areaSeries == null) || !_areaPointIndex.HasValue)
                    return;
                _areaPointIndex = null;
                OnFiltered(_areaSeries.Points.Select(p => new Point(p.X, p.Y)));
                e.Handled = true;
            }
            catch { }
        }

        public event FilterEventHandler Filtered;

        private const string QUARTPOLYKEY = "QUART";

        protected virtual void OnFiltered(IEnumerable<Point> poly)
        {
            Filtered?.Invoke(this, new FilterEventArgs(poly));
        }

        /// <summary>
        /// Clamps a phase to the polygon limits. Example: -3 becomes 0.0001 and 361 becomes
        /// 359.9999.
        /// </summary>
        private static double CheckPhase(double phase)
        {
            if (phase < MIN_FILTER_PHASE)
            {
                return MIN_FILTER_PHASE;
            }
            if (phase > MAX_FILTER_PHASE)
            {
                return MAX_FILTER_PHASE;
            }
            return phase;
        }

        /// <summary>
        /// Extra pulses drawn as a gray scatter. They widen the amplitude range and are searched by
        /// FindPulse.
        /// </summary>
        public IEnumerable<IComplexPulse> CrossPulseSelection { get; set; }

        private ScatterSeries _cross;

        /// <summary>
        /// Draws a pulse list. It sets IsUHf, weight and range from the first pulse, draws a Grid
        /// heat map or a density-coloured scatter, adds any cross selection, then the sine and Q02
        /// lines. An empty list with no cross selection falls back to a -1..1 sine.
        /// </summary>
        private void DrawPulses(IComplexPulse[] filtered)
        {
            double puleWeight = 1.0d;

            if (Model == null)
            {
                return;
            }

            bool withCross = CrossPulseSelection != null && CrossPulseSelection.Any();

            if (filtered.Length != 0)
            {
                IsUHf = !filtered[0].Owner.IsHF;
                puleWeight = GetPuleWeight(filtered[0].Owner.MeasureLength);

                HasData = true;

                // The unclamped amplitude range of all pulses. GetY and the scatter back-mapping
                // use it.
                Max = filtered.Max(f => GetAmp(f));
                Min = filtered.Min(f => GetAmp(f));

                AddAreas();
            }
            else if (withCross)
            {
                var p = CrossPulseSelection.FirstOrDefault();
                if (p != null)
                {
                    IsUHf = !p.Owner.IsHF;
                }
            }

            // Fixed binning range, replaced by GetStaticRange when pulses exist. Amplitudes
            // outside it are clamped to its edges.
            var min = -5d;
            var max = 5d;

            var amin = double.MaxValue;
            var amax = double.MinValue;


            if (filtered.Length != 0)
            {
                float sens = filtered[0].Owner.Sens;
                GetStaticRange(ref min, ref max, sens, IsUHf, IsAmplitudeInNc);
            }

            if (Mode == PRPDMode.Grid && filtered.Length != 0)
            {
                // Grid mode bins each pulse into 256×256 cells over the fixed range. Example:
                // range -5..5 and amplitude 2.5 give Scale(2.5, -5, 5, 0, 255) = 191.25, so row
                // 191.
                const int sz_phase = 256;
                const int sz_amp = 256;

                var heatMapSeries = new HeatMapSeries
                {
                    TrackerFormatString = @"{1}: {2:0}°
{3}: {4:0.0000}" + this.GetUnits() + @"
" + Tools.Properties.Resources.Count + ": {6:0.000}",
                    Interpolate = false,

                    CoordinateDefinition = HeatMapCoordinateDefinition.Center,

                    Data = new double[sz_phase, sz_amp],
                    X0 = 0,
                    X1 = 360,
                    Y0 = min,
                    Y1 = max
                };


                foreach (var item in filtered)
                {
                    int puleXIndex = GetX(sz_phase, item);
                    int puleYIndex = (int)Scale(GetAmp(item, min, max), min, max, 0d, sz_amp - 1);

                    heatMapSeries.Data[puleXIndex, puleYIndex] += puleWeight;
                    MaxCount = Math.Max(MaxCount, heatMapSeries.Data[puleXIndex, puleYIndex]);

                    if (MinCount > 0)
                    {
                        MinCount = Math.Min(MinCount, heatMapSeries.Data[puleXIndex, puleYIndex]);
                    }
                    else
                    {
                        MinCount = heatMapSeries.Data[puleXIndex, puleYIndex];
                    }
                }

                if (MaxCount > 0)
                {
                    Model.Series.Add(heatMapSeries);
                }
            }
            else if (filtered.Length != 0)
            {
                if (withCross)
                {
                    // Cross pulses add their own series and range. For non-UHf data the range is
                    // made symmetric before it widens Min and Max.
                    AddCrossSelection(out amin, out amax);
                    if (!IsUHf)
                    {
                        amax = Math.Max(Math.Abs(amax), Math.Abs(amin));
                        amin = -amax;
                    }

                    Min = Math.Min(amin, Min);
                    Max = Math.Max(amax, Max);
                }


                // The old scatter is detached so its handlers stop reaching this control.
                if (Scatter != null)
                {
                    Scatter.MouseDown -= Scatter_MouseDown;
                    Scatter.TouchStarted -= Scatter_TouchStarted;
                }


                Scatter = new ScatterSeries
                {
                    MarkerType = MarkerType.Diamond,
                    MarkerSize = 3,
                    BinSize = 6
                };

                Scatter.MouseDown += Scatter_MouseDown;
                Scatter.TouchStarted += Scatter_TouchStarted;

                Scatter.TrackerFormatString = @"{1}: {2:0.0}°
{3}, " + this.GetUnits() + @": {4:0.000}
{5}: {6:0.00}";

                // Positions use a 512×512 grid so that pulses falling in one cell produce a single
                // marker. Colours come from a coarser 256×256 density grid over the fixed range.
                const int sizePhase = 512;
                const int sizeAmp = 512;
                const int sz_phase = 256;
                const int sz_amp = 256;

                bool[,] puleFlags = new bool[sizePhase, sizeAmp];
                double[,] matrixColor = new double[sz_phase, sz_amp];


                foreach (var item in filtered)
                {
                    int puleXIndex = GetX(sizePhase, item);
                    int puleYIndex = GetY(sizeAmp, item);
                    if (puleXIndex >= 0 && puleYIndex >= 0)
                    {
                        double x = Scale(GetPhase(item.Phase), 0, 360, 0, sz_phase - 1);
                        double y = Scale(GetAmp(item, min, max), min, max, 0, sz_amp - 1);

                        int colorXIndex = (int)x;
                        int colorYIndex = (int)y;

                        matrixColor[colorXIndex, colorYIndex] += puleWeight;
                        puleFlags[puleXIndex, puleYIndex] = true;

                        MaxCount = Math.Max(MaxCount, matrixColor[colorXIndex, colorYIndex]);

                        if (MinCount > 0)
                        {
                            MinCount = Math.Min(MinCount, matrixColor[colorXIndex, colorYIndex]);
                        }
                        else
                        {
                            MinCount = matrixColor[colorXIndex, colorYIndex];
                        }
                    }
                }



                // With fewer than 25 pulses per cell at most and no fixed maximum, interpolation
                // with 0.2 factors spreads colour into neighbouring cells. matrixColor is read
                // again afterwards.
                if (FixedMaxPPS.HasValue == false)
                {
                    if (MaxCount < 25)
                    {
                        MatrixTools.BilinearInterpolation(matrixColor, sz_phase, sz_amp, 0.2f, 0.2f);
                    }
                }


                {
                    if (MaxCount > 0)
                    {

                        List<ScatterPoint> points = new List<ScatterPoint>();

                        // Each marked position cell becomes one marker placed at the cell's phase
                        // and its amplitude between Min and Max. Its colour comes from the density
                        // cell at that spot.
                        for (int x = 0; x < sizePhase; x++)
                        {
                            for (int y = 0; y < sizeAmp; y++)
                            {
                                if (puleFlags[x, y])
                                {
                                    double X = Scale(x, 0, sizePhase - 1, 0, 360);
                                    double Y = Scale(y, 0, sizeAmp - 1, Min, Max);

                                    int sz_phase2;
                                    int sz_amp2;

                                    sz_phase2 = (int)Scale(X, 0, 360, 0, sz_phase - 1);
                                    sz_amp2 = (int)Scale(Y, min, max, 0, sz_amp - 1);

                                    points.Add(new ScatterPoint(X, Math.Round(Y, 4), double.NaN, double.NaN, null) { Value = GetColor(sz_phase2, sz_amp2, sz_phase, sz_amp, matrixColor) });
                                }
                            }
                        }



                        // Sorting by colour value draws the densest markers last, on top of
                        // sparser ones.
                        foreach (var item in points.OrderBy(p => p.Value))
                        {
                            Scatter.Points.Add(item);
                        }



                        Model?.Series?.Add(Scatter);
                    }
                }
            }
            else if (withCross)
            {
                AddCrossSelection(out amin, out amax);
                if (!IsUHf)
                {
                    amax = Math.Max(Math.Abs(amax), Math.Abs(amin));
                    amin = -amax;
                }

                Min = Math.Min(amin, Min);
                Max = Math.Max(amax, Max);
            }

            if (MinCount > 0)
            {
                ColorAxis.Minimum = MinCount;
            }

            // UHf lists take their base from the channel. The sine is skipped when IsCommonScale
            // is set.
            if (filtered?.Length > 0)
            {
                if (IsUHf)
                {
                    _scaleBase = filtered[0].Owner.ScaleBase;
                }

                if (IsCommonScale == false)
                {
                    if (CrossPulseSelection == null)
                    {
                        DrawSin(Min, Max);
                    }
                    else
                    {
                        DrawSin(Math.Min(Min, amin), Math.Max(Max, amax));
                    }
                }

                double amp = this.GetAmpFactor();

                // HF lists get separate Q02 lines for non-negative and negative pulses, each drawn
                // only when non-zero and multiplied by Sens in Nc mode.
                if (filtered[0].Owner.IsHF)
                {
                    double q02 = JalvaRel.PdExpert.PdExpertExtensions.GetQ02Signed(
                        filtered.Where(p => GetAmp(p) >= 0), 
                        true);
                    double q02_2 = JalvaRel.PdExpert.PdExpertExtensions.GetQ02Signed(
                        filtered.Where(p => GetAmp(p) < 0), 
                        true);
                    if (IsAmplitudeInNc)
                    {
                        q02 *= filtered[0].Owner.Sens;
                        q02_2 *= filtered[0].Owner.Sens;
                    }

                    if (Math.Abs(q02) > 0)
                    {
                        Model?.Annotations?.Add(GetQ02Line(q02 * amp));
                    }

                    if (Math.Abs(q02_2) > 0)
                    {
                        Model?.Annotations?.Add(GetQ02Line(q02_2 * amp));
                    }
                    return;
                }

                // Other lists get one signed Q02 line over all pulses.
                double q02l = JalvaRel.PdExpert.PdExpertExtensions.GetQ02Signed(filtered, false);

                if (Math.Abs(q02l) > 0)
                {
                    Model?.Annotations?.Add(GetQ02Line(q02l * amp));
                }
                return;
            }
            else if (withCross)
            {
                DrawSin(Min, Max);
            }
            else if (filtered.Length == 0)
            {
                Min = -1;
                Max = 1;
                DrawSin(-1, 1);
            }
        }

        /// <summary>
        /// Draws each phase window as a rectangle. A window with From not below To wraps past 360
        /// and is split in two. Example: From 300 and To 60 draw 300–360 and 0–60; From equal to To
        /// covers the whole circle.
        /// </summary>
        private void AddAreas()
        {
            try
            {
                lock (_areas)
                {
                    foreach (var item in _areas)
                    {
                        if (item.From < item.To)
                        {
                            Model.Annotations.Add(AddArea(item.Color, item.From, item.To, item));

                        }
                        else
                        {
                            Model.Annotations.Add(AddArea(item.Color, item.From, 360, item));
                            Model.Annotations.Add(AddArea(item.Color, 0, item.To, item));
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws CrossPulseSelection as a gray scatter with one marker per 512×512 cell and returns
        /// their amplitude range. On any exception the range falls back to -1..1.
        /// </summary>
        private void AddCrossSelection(out double min, out double max)
        {
            try
            {
                if (_cross != null)
                {
                    _cross.MouseDown -= Scatter_MouseDown;
                    _cross = null;
                }


                min = double.MaxValue;
                max = double.MinValue;

                _cross = new ScatterSeries
                {
                    MarkerStroke = OxyColors.LightGray,
                    MarkerFill = OxyColors.LightGray,
                    MarkerType = MarkerType.Diamond,
                    MarkerSize = 3,
                    BinSize = 6
                };
                _cross.MouseDown += Scatter_MouseDown;

                const int sizePhase = 512;
                const int sizeAmp = 512;

                bool[,] puleFlags = new bool[sizePhase, sizeAmp];

                foreach (var item in CrossPulseSelection)
                {
                    double amp = GetAmp(item);
                    min = Math.Min(min, amp);
                    max = Math.Max(max, amp);
                }

                foreach (var item in CrossPulseSelection)
                {
                    int puleXIndex = (int)Scale(GetPhase(item.Phase), 0, 360, 0, sizePhase - 1);
                    int puleYIndex = (int)Scale(GetAmp(item), min, max, 0, sizeAmp - 1);
                    if (puleFlags[puleXIndex, puleYIndex] == false)
                    {
                        puleFlags[puleXIndex, puleYIndex] = true;
                    }
                }

                for (int x = 0; x < sizePhase; x++)
                {
                    for (int y = 0; y < sizeAmp; y++)
                    {
                        if (puleFlags[x, y])
                        {
                            double X = x;
                            double Y = y;

                            X = Scale(X, 0, sizePhase - 1, 0, 360);
                            Y = Scale(Y, 0, sizeAmp - 1, min, max);

                            // The lowest possible Value keeps these markers below every real
                            // density on the colour axis.
                            _cross.Points.Add(new ScatterPoint(X, Y, double.NaN, double.NaN, null) { Value = double.MinValue });
                        }
                    }
                }

                Model?.Series?.Add(_cross);
            }
            catch
            {
                min = -1;
                max = 1;
            }
        }

        /// <summary>
        /// A marker whose density cell is empty, which can happen because position and colour grids
        /// use different amplitude ranges, takes the largest value around that cell instead.
        /// </summary>
        private static double GetColor(int x, int y, int mxc, int myc, double[,] matrixColor)
        {
            double color = matrixColor[x, y];
            if (color == 0)
            {
                return MatrixTools.GetMaxFromSurround(matrixColor, x, y, mxc, myc);
            }
            return color;
        }


        /// <summary>
        /// DBdAE uses 0..80 and UHf uses -75..0. HF in Nc mode uses ±5 times sens, otherwise ±5.
        /// Example: sens 2.5 gives -12.5..12.5.
        /// </summary>
        public void GetStaticRange(ref double aMin, ref double aMax,
            double sens,
            bool uhf,
            bool useNc)
        {
            if (_measurementType == JalvaRel.Data.MeasurementType.DBdAE)
            {
                aMin = 0; aMax = 80;
                return;
            }

            aMin = -5; aMax = 5;
            if (uhf)
            {
                aMin = -75; aMax = 0;
                return;
            }
            else if (useNc)
            {
                aMin = -5 * sens; aMax = 5 * sens;
                return;
            }
        }

        /// <summary>
        /// Values within one increment of zero are returned as they are. Otherwise the value is
        /// rounded to the nearest ten and stepped up by increment until it reaches the value.
        /// Example: More(-37, 5) starts at -40 and returns -35; More(123, 5) starts at 120 and
        /// returns 125.
        /// </summary>
        public static double More(double value, int increment)
        {
            if (Math.Abs(value) <= increment)
            {
                return value;
            }

            double v = Math.Round(value / 100, 1) * 100;
            while (v < value)
            {
                v += increment;
            }
            return v;
        }

        /// <summary>
        /// A value that rounds to a multiple of increment returns that rounded value. Otherwise it
        /// starts at the nearest ten and steps down. Example: Less(-73, 5) starts at -70 and
        /// returns -75; Less(-75, 5) returns -75 directly.
        /// </summary>
        public static double Less(double value, int increment)
        {
            if (Math.Abs(value) <= increment)
            {
                return value;
            }

            if ((Math.Round(value) % increment) == 0)
            {
                return Math.Round(value);
            }

            double v = Math.Round(value / 100, 1) * 100;
            while (v > value)
            {
                v -= increment;
            }
            return v;
        }

        public double? ForceSinShift { get; set; }

        /// <summary>
        /// Draws the reference sine over the amplitude range and sets the amplitude axis with 5 %
        /// padding. Enabled scale settings replace the range for UHf or non-Nc data. UHf dBmV
        /// starts from _scaleBase, and other non-UHf data is made symmetric. The lock is
        /// re-entrant, so calling this inside CreateDataModel on the same thread does not block.
        /// </summary>
        public void DrawSin(double min, double max)
        {
            lock (_lock)
            {
                try
                {
                    if (Model != null)
                    {
                        var scale = ScaleSettings;
                        if (scale?.IsEnabled == true)
                        {
                            if (IsUHf || IsAmplitudeInNc == false)
                            {
                                min = scale.Min;
                                max = scale.Max;
                            }
                        }

                        if (IsUHf)
                        {
                            if (_measurementType == JalvaRel.Data.MeasurementType.dBmV)
                            {
                                min = Less(_scaleBase, 5);
                                max = More(max, 5);
                            }
                        }
                        else
                        {
                            var abs = Math.Max(Math.Abs(min), Math.Abs(max));
                            min = -abs;
                            max = abs;
                        }

                        if (Model != null)
                        {
                            var axis = Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
                            if (axis != null)
                            {
                                // Example: a range of -10..10 gives t = 1, so the axis runs from
                                // -11 to 11.
                                double t = Math.Abs(max - min) * 0.05d;
                                axis.Minimum = min - t;
                                axis.Maximum = max + t;
                            }
                        }

                        var line = new LineSeries
                        {
                            StrokeThickness = 1,
                            Color = OxyColors.DodgerBlue,
                            Tag = "SIN"
                        };

                        line.TrackerFormatString = @"{1}: {2:0}°
{3}, " + this.GetUnits() + @": {4:0.00}";
                        double phase = 0d;
                        double y = 0d;

                        List<DataPoint> points = new List<DataPoint>();

                        // 181 points, one every 2° from 0 through 360.
                        for (double x = 0; x <= 360; x += 2)
                        {
                            phase = x;
                            if (ForceSinShift.HasValue)
                            {
                                phase = phase.ShiftPhase(ForceSinShift.Value);
                            }

                            // The constant converts degrees to radians, and the sine's -1..1 is
                            // stretched onto min..max.
                            y = Scale(Math.Sin(0.0174532925199433d * x), -1, 1, min, max);
                            points.Add(new DataPoint(phase, y));
                        }

                        // Sorting by phase keeps the line running left to right after
                        // ForceSinShift has moved some points past others.
                        foreach (var point in points.OrderBy(i => i.X))
                        {
                            line.Points.Add(point);
                        }

                        if (Model != null)
                        {
                            // Remove previous
                            foreach (var i in Model.Series.OfType<LineSeries>().Where(s => (s.Tag as string) == "SIN").ToArray())
                            {
                                Model.Series.Remove(i);
                            }

                            Model?.Series?.Add(line);
                        }
                    }
                }
                catch { }
            }
        }



        /// <summary>
        /// The rectangle sits below the series and spans from..to in phase. Amplitude limits are
        /// set only when both AmpFrom and AmpTo have values; otherwise the annotation keeps its
        /// default vertical extent.
        /// </summary>
        private static RectangleAnnotation AddArea(OxyColor color, double from, double to, PDArea source)
        {
            var area = new RectangleAnnotation { Layer = AnnotationLayer.BelowSeries, StrokeThickness = 1, Stroke = OxyColors.DodgerBlue, Fill = color, MinimumX = from, MaximumX = to, TextRotation = 90 };

            if (source.AmpFrom.HasValue)
            {
                if (source.AmpTo.HasValue)
                {
                    area.MaximumY = source.AmpTo.Value;
                    area.MinimumY = source.AmpFrom.Value;
                }
            }


            return area;
        }

        /// <summary>
        /// Row index for an amplitude within the last build's Min..Max, clamped to 0..my-1.
        /// </summary>
        private int GetY(int my, IComplexPulse i)
        {
            return (int)Scale(GetAmp(i), Min, Max, 0, my - 1);
        }

        /// <summary>
        /// Column index for a shifted phase. Example: mx 512 and phase 180 give 255.5, so column
        /// 255.
        /// </summary>
        private int GetX(int mx, IComplexPulse i)
        {


            return (int)Scale(GetPhase(i.Phase), 0, 360, 0, mx - 1);
        }

        /// <summary>
        /// A dashed horizontal line labelled with the rounded value and units. Positive values put
        /// the label's bottom edge on the line, and zero or negative values put its top edge there.
        /// </summary>
        private LineAnnotation GetQ02Line(double q02)
        {
            var line = new LineAnnotation();

            line.Color = OxyColors.DarkOrange;
            line.TextColor = OxyColors.DarkOrange;
            line.Text = String.Format("{0} {1}", q02.SmartRound(), this.GetUnits());

            line.Type = LineAnnotationType.Horizontal;
            line.LineStyle = LineStyle.Dash;
            line.StrokeThickness = 1;
            line.TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right;
            line.Y = q02;

            if (q02 > 0)
            {
                line.TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom;
            }
            else
            {
                line.TextVerticalAlignment = OxyPlot.VerticalAlignment.Top;
            }

            return line;
        }

        /// <summary>
        /// Static, so every control adds shapes to the same window. It is created again once
        /// disposed.
        /// </summary>
        private static ShapeWindow shapeWindow;

        public static ShapeWindow ShapeWindow
        {
            get { return shapeWindow; }
            set { shapeWindow = value; }
        }

        public static void CloseChapeWindow()
        {
            if (ShapeWindow != null && !ShapeWindow.IsDisposed)
            {
                ShapeWindow.Close();
                ShapeWindow = null;
            }
        }

        private ScreenPoint _lastTapLocation;

        private const double MINPOINTDISTANCE = 50;
        private const double MINPOINTDISTANCE_TOUCH = 60;
        /// <summary>
        /// Measures the time between taps for IsDoubleTap.
        /// </summary>
        private readonly Stopwatch _doubleTapStopwatch = new Stopwatch();

        private static double GetDistanceTo(ScreenPoint p1, ScreenPoint p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }

        /// <summary>
        /// A tap counts as a double tap when it is within 60 pixels of the previous tap and under
        /// 0.75 s after it. Both are updated on every call, so a third tap is paired with the
        /// second.
        /// </summary>
        public bool IsDoubleTap(OxyTouchEventArgs e)
        {
            try
            {
                var location = e.Position;

                bool isCloseDistance = (GetDistanceTo(
                      location,
                       _lastTapLocation) < MINPOINTDISTANCE_TOUCH);

                _lastTapLocation = location;

                bool isShortTime = IsShortTime(_doubleTapStopwatch.Elapsed);
                _doubleTapStopwatch.Restart();

                return (isCloseDistance && isShortTime);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Zero is excluded because a stopwatch that never ran reports zero, which keeps the very
        /// first tap from counting.
        /// </summary>
        private static bool IsShortTime(TimeSpan time)
        {
            return (time != TimeSpan.Zero &&
                    time < TimeSpan.FromSeconds(0.75));
        }

        /// <summary>
        /// A double tap on a scatter point picks the nearest pulse, marks it with a cross and shows
        /// its shape in the shared window. The loop stops at the first series that returns a hit,
        /// even when no pulse matches it.
        /// </summary>
        private void Scatter_TouchStarted(object sender, OxyTouchEventArgs e)
        {
            try
            {
                if (IsDoubleTap(e) == false) return;

                if (plot?.Model == null) return;

                foreach (var p in plot.Model.Series.OfType<ScatterSeries>())
                {

                    var hit = p.GetNearestPoint(e.Position, false);
                    if (hit != null)
                    {
                        var index = (int)Math.Round(hit.Index);
                        var point = p.Points[index];
                        if (index < p.Points.Count)
                        {
                            var pulse = FindPulse(point.X, point.Y);
                            if (pulse == null) break;
                            AddCross(point.X, point.Y, pulse);
                            var pulseSource = pulse as IPulseSource;
                            if (pulseSource == null || pulseSource.Points == null ||
                                pulseSource.Points.Any() == false) break;
                            if (shapeWindow == null || shapeWindow.IsDisposed)
                            {
                                shapeWindow = new ShapeWindow { Owner = Window.GetWindow(this) };
                            }
                            shapeWindow.Add(pulseSource, Text);
                            shapeWindow.Show();
                            e.Handled = true;
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A left click on a scatter point marks the pulse and raises PulseSelected with the click
        /// count. Holding left Alt opens a modal info window, and left Ctrl adds the pulse shape to
        /// the shared window. Other buttons are marked unhandled.
        /// </summary>
        private void Scatter_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                if (e.HitTestResult != null && e.ChangedButton == OxyMouseButton.Left)
                {
                    if (e.HitTestResult != null)
                    {
                        if (e.HitTestResult.Element is ScatterSeries p)
                        {

                            var index = (int)Math.Round(e.HitTestResult.Index);
                            if (index < p.Points.Count)
                            {
                                var point = p.Points[index];
                                var pulse = FindPulse(point.X, point.Y);
                                if (pulse != null)
                                {
                                    AddCross(point.X, point.Y, pulse);
                                    OnPulseSelected(pulse, e.ClickCount);
                                    if (Keyboard.IsKeyDown(Key.LeftAlt))
                                    {
                                        PulseInfoWindow win = new PulseInfoWindow(pulse);
                                        win.Owner = Window.GetWindow(this);
                                        win.ShowDialog();
                                        e.Handled = true;
                                    }
                                    else if (Keyboard.IsKeyDown(Key.LeftCtrl))
                                    {
                                        var pulseSource = pulse as IPulseSource;
                                        if (pulseSource != null && pulseSource.Points != null && pulseSource.Points.Any())
                                        {
                                            if (shapeWindow == null || shapeWindow.IsDisposed)
                                            {
                                                shapeWindow = new ShapeWindow();
                                                shapeWindow.Owner = Window.GetWindow(this);
                                            }

                                            shapeWindow.Add(pulseSource, Text);
                                            shapeWindow.Show();
                                            e.Handled = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    e.Handled = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Replaces the dotted crosshair tagged CROSS with a vertical line at the phase and a
        /// horizontal line at the amplitude.
        /// </summary>
        private void AddCross(double phase, double amp, IComplexPulse pulse)
        {
            try
            {
                if (plot.Model != null)
                {
                    foreach (var i in plot.Model.Annotations.Where(a => (a.Tag as string) == "CROSS").ToArray())
                    {
                        plot.Model.Annotations.Remove(i);
                    }

                    plot.Model.Annotations.Add(
                        new LineAnnotation
                        {
                            Type = LineAnnotationType.Vertical,
                            Color = OxyColors.DodgerBlue,
                            Tag = "CROSS",
                            LineStyle = LineStyle.Dot,
                            StrokeThickness = 1,
                            X = phase,
                            MinimumX = 0,
                            MaximumX = 360
                        });


                    plot.Model.Annotations.Add(
                        new LineAnnotation
                        {
                            Type = LineAnnotationType.Horizontal,
                            Color = OxyColors.DodgerBlue,
                            Tag = "CROSS",
                            LineStyle = LineStyle.Dot,
                            StrokeThickness = 1,
                            Y = amp,
                            MinimumY = Min * 100000,
                            MaximumY = Max * 100000
                        });

                    plot.InvalidatePlot(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Yields ItemsSource pulses first, then cross pulses, lazily. A matrix source yields none,
        /// so FindPulse returns null in matrix views.
        /// </summary>
        private IEnumerable<IComplexPulse> EnumeratePulses()
        {
            if (ItemsSource is IEnumerable<IComplexPulse> items1)
            {
                foreach (var i1 in items1)
                    yield return i1;
            }
            if (CrossPulseSelection != null)
            {
                foreach (var i1 in CrossPulseSelection)
                    yield return i1;
            }
        }

        /// <summary>
        /// The display amplitude is converted back to raw units (Sens for HF in nC, then the amp
        /// factor). The nearest pulse is chosen by amplitude and phase distance together, each
        /// taken relative to its span.
        /// </summary>
        public IComplexPulse FindPulse(double phase, double amp)
        {
            var pulses = EnumeratePulses();
            if (pulses == null)
            {
                return null;
            }

            if (pulses.Any() == false)
            {
                return null;
            }

            // Both divisions undo the display scaling so the click amplitude can be compared with
            // ActualAmplitude.
            if (IsAmplitudeInNc && !IsUHf)
            {
                amp /= pulses.First().Owner.Sens;
            }

            amp /= this.GetAmpFactor();

            // Example: amplitudes span 0..10 and the click is at 5 and 90°. A pulse at 4 and 100°
            // scores 0.1 + 0.028, while one at 5 and 180° scores 0 + 0.25, so the first wins.
            // Phase distance is a plain difference, so 359° and 1° count as 358° apart.
            var ampSpan = pulses.Max(p => p.ActualAmplitude) - pulses.Min(p => p.ActualAmplitude);
            if (!(ampSpan > 0))
            {
                ampSpan = 1d;
            }

            var item = pulses
                .Select(p => new { P = p, AD = Math.Abs(p.ActualAmplitude - amp) / ampSpan, PD = Math.Abs(GetPhase(p.Phase) - phase) / 360d })
                .OrderBy(p => p.AD + p.PD)
                .Select(i => i.P)
                .FirstOrDefault();

            // When the chosen pulse's device holds a Waveform object, Init is called on it and the
            // device's reference is cleared before returning.
            if (item?.Owner?.Owner is IPdDevice device)
            {

                if (device.Waveform != null)
                {
                    device.Waveform.Init();
                    device.Waveform = null;
                }
            }

            return item;
        }

        /// <summary>
        /// Returns whether anyone received the event. Nothing is raised for a null pulse.
        /// </summary>
        private bool OnPulseSelected(IComplexPulse pulse, int clickCount)
        {
            if (PulseSelected != null && pulse != null)
            {
                PulseSelected(this, new PulseSelecterEventArgs(pulse, clickCount));
                return true;
            }
            return false;
        }

        public event PulseSelecterEventHandler PulseSelected;

        /// <summary>
        /// True when x and y differ by at most value. Example: Diff(3, 5, 2) is true and Diff(3, 6,
        /// 2) is false.
        /// </summary>
        public static bool Diff(double x, double y, double value)
        {
            return (Math.Abs(Math.Max(x, y) - Math.Min(x, y)) <= value);
        }

        private PdChannel<IComplexPulse> _sourceChannel;

        /// <summary>
        /// The sound controls are shown only when the channel carries audio.
        /// </summary>
        public PdChannel<IComplexPulse> SourceChannel
        {
            get => _sourceChannel;
            set
            {
                _sourceChannel = value;
                soundGrid.Visibility = (_sourceChannel?.Audio != null) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// .bmp saves the whole control, labels included, through CaptureScreen at 96 dpi. The
        /// other choice saves only the plot at its current pixel size.
        /// </summary>
        private void asveAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = ".bmp",
                    Filter = "Bitmap Image (.bmp)|*.bmp|Png Image (.png)|*.png"
                };
                if (dialog.ShowDialog() == true)
                {
                    if (Path.GetExtension(dialog.FileName).ToLowerInvariant() == ".bmp")
                    {
                        var bitmap = CaptureScreen(this, 96.0, 96.0);
                        var encoder = new BmpBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        using (var stream = File.Create(dialog.FileName))
                        {
                            encoder.Save(stream);
                        }

                    }
                    else
                    {
                        plot.SaveBitmap(dialog.FileName, (int)plot.ActualWidth, (int)plot.ActualHeight);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Renders the visual through a VisualBrush into a DrawingVisual, so content is drawn from
        /// the origin whatever the visual's offset. Pixel size scales with dpi/96. Example: 400×300
        /// bounds at 192 dpi give 800×600 pixels. A null target returns null.
        /// </summary>
        public static BitmapSource CaptureScreen(Visual target, double dpiX, double dpiY)
        {
            if (target == null)
            {
                return null;
            }
            var bounds = VisualTreeHelper.GetDescendantBounds(target);
            var rtb = new RenderTargetBitmap((int)(bounds.Width * dpiX / 96.0),
                                                (int)(bounds.Height * dpiY / 96.0),
                                                dpiX,
                                                dpiY,
                                                PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                var vb = new VisualBrush(target);
                ctx.DrawRectangle(vb, null, new Rect(new Point(), bounds.Size));
            }

            rtb.Render(dv);
            return rtb;
        }

        /// <summary>
        /// Lists every sibling chart in the parent PRPDGroup that has a channel. This control's
        /// channel is checked and disabled so it cannot be unticked. It relies on SourceChannel
        /// being set, which the caller checks.
        /// </summary>
        private IEnumerable<TagChannel> GetChannels()
        {
            var parent = this.FindVisualParent<PRPDGroup>();
            if (parent != null)
            {
                foreach (var channel in parent.Controls.OfType<PRPDControl>().Where(i => i.SourceChannel != null))
                {
                    yield return new TagChannel()
                    {
                        IsChecked = channel.SourceChannel.Number == SourceChannel.Number,
                        IsEnabled = !(channel.SourceChannel.Number == SourceChannel.Number),
                        Name = channel.Text,
                        Number = channel.SourceChannel.Number
                    };
                }
            }
        }

        public event EventHandler ZoomNeeded;

        /// <summary>
        /// A double left click asks the host to zoom when it listens. Otherwise Ctrl+click with a
        /// loadable tag source opens the tag dialog for this channel. It then stores and shows the
        /// result and copies it to the other checked charts on a background task.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1 &&
                    e.ChangedButton == MouseButton.Left &&
                    ZoomNeeded != null)
                {
                    ZoomNeeded.Invoke(this, new EventArgs());
                    e.Handled = true;
                }
                else
                    if (MSTagSource.Current != null && MSTagSource.Current.CanLoad() && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    if (SourceChannel != null)
                    {
                        var vm = new MSTagWindow(SourceChannel.Number, Mod, GetChannels()) { Owner = Window.GetWindow(this) };
                        if (vm.ShowDialog() == true)
                        {
                            MSTagSource.Current.SetTags(vm.Tags, SourceChannel.Number, Mod, vm.ClearNeeded);
                            SetClassColor(vm.Tags);

                            var parent = this.FindVisualParent<PRPDGroup>();
                            if (parent != null)
                            {
                                // The tags are cloned so the background task does not share
                                // objects with the dialog. The tuple carries the group, tags,
                                // channel choices and clear flag.
                                Task.Factory.StartNew(SetOtherChannelTags,
                                    new Tuple<PRPDGroup, MSTag[], ObservableCollection<TagChannel>, bool>(parent,
                                    vm.Tags.Select(t => t.Clone()).ToArray(),
                                    vm.Channels,
                                    vm.ClearNeeded));
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// For each sibling chart whose channel was checked and left enabled, it stores a fresh
        /// copy of the tags keyed to that channel. The border colour update is sent to the UI
        /// thread through the Dispatcher.
        /// </summary>
        private void SetOtherChannelTags(object state)
        {
            try
            {
                var s = state as Tuple<PRPDGroup, MSTag[], ObservableCollection<TagChannel>, bool>;

                if (s != null)
                {
                    foreach (var channel in s.Item1.Controls.OfType<PRPDControl>().Where(i => i.SourceChannel != null)
                        .Join(s.Item3.Where(i => i.IsChecked && i.IsEnabled), a => a.SourceChannel.Number, b => b.Number,
                            (a, b) => a))
                    {
                        var tags = s.Item2.Select(i => i.Clone()).ToArray();
                        foreach (var tag in tags)
                        {
                            tag.Key = channel.SourceChannel.Number;
                        }

                        MSTagSource.Current.SetTags(tags, channel.SourceChannel.Number, Mod, s.Item4);
                        Dispatcher.BeginInvoke(new Action<PRPDControl, IEnumerable<MSTag>>((o, t) =>
                        {
                            o.SetClassColor(t);
                        }), channel, tags);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Non-empty tags colour the three borders by class; an empty set returns them to gray.
        /// With AllowShowClassName, Text shows the title of the first tag's value.
        /// </summary>
        public void SetClassColor(IEnumerable<MSTag> tags)
        {
            try
            {
                if (tags.Any())
                {
                    var color = GetClassColor(tags);
                    Select(topBorder, true, color);
                    Select(middleBorder, true, color);
                    Select(bottomBorder, true, color);
                }
                else
                {
                    Select(topBorder, false, null);
                    Select(middleBorder, false, null);
                    Select(bottomBorder, false, null);
                }

                // ReSharper disable once InvertIf
                if (AllowShowClassName)
                {
                    Text = MSTagNameConverter.GetTagTitle(tags.Select(t => t.Val).FirstOrDefault());
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the first tag named #CLASS. Without one the colour is black.
        /// </summary>
        public static Brush GetClassColor(IEnumerable<MSTag> value)
        {
            var t = value.FirstOrDefault(i => i.Tag == "#CLASS");
            if (t != null)
            {
                return GetClassColor(t.Val);
            }
            return Brushes.Black;
        }

        /// <summary>
        /// Maps a class number to its name through MSTag.ClassTag.All, then to a brush. Unknown
        /// numbers give light gray.
        /// </summary>
        public static Brush GetClassColor(byte value)
        {
            var t = MSTag.ClassTag.All.FirstOrDefault(i => i.Item1 == value);
            if (t != null)
            {
                return GetClassColor(t.Item2);
            }

            return Brushes.LightGray;
        }

        /// <summary>
        /// Fixed colour per class name, with floating potential and floating narrow sharing yellow.
        /// Unknown names give light gray.
        /// </summary>
        public static Brush GetClassColor(string value)
        {
            switch (value)
            {
                case "1 - corona":
                    return Brushes.LightGreen;

                case "2 - floating potential":
                case "8 - floating narrow":
                    return Brushes.Yellow;

                case "3 - surface discharge":
                    return Brushes.Pink;

                case "4 - internal discharge":
                    return Brushes.Red;

                case "5 - particle discharge":
                    return Brushes.DodgerBlue;

                case "6 - external disturbance":
                    return Brushes.Purple;

                case "7 - repetitive discharge":
                    return Brushes.Blue;
            }

            return Brushes.LightGray;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The colour is used only when selected; otherwise the border is gray.
        /// </summary>
        private void Select(Border border, bool isSelected, Brush color)
        {
            if (isSelected)
            {
                border.BorderBrush = color;
            }
            else
            {
                border.BorderBrush = Brushes.Gray;
            }
        }

        /// <summary>
        /// In selectable charts a right click toggles selection and paints the borders red or gray,
        /// replacing any tag colour.
        /// </summary>
        private void Border_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsSelectable)
            {
                IsSelected = !IsSelected;
                Select(topBorder, IsSelected, Brushes.Red);
                Select(middleBorder, IsSelected, Brushes.Red);
                Select(bottomBorder, IsSelected, Brushes.Red);
            }
        }

        /// <summary>
        /// Closing first makes the next assignment a real change, so the popup opens again even
        /// when it was already open.
        /// </summary>
        private void sound_Click(object sender, RoutedEventArgs e)
        {
            soundPopup.IsOpen = false;
            soundPopup.IsOpen = true;
        }

        private async void soundSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { DefaultExt = ".wav", Filter = "WAV (.wav)|*.wav" };
                if (dialog.ShowDialog() == true)
                {
                    // The WAV file is written on the thread pool so the UI stays responsive.
                    await Task.Run(() => { WaveSaver.SaveToWave(SourceChannel.Audio.Samples, dialog.FileName, SourceChannel.Audio.Freq); });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Builds the WAV bytes off the UI thread, then plays them. The player is disposed only
        /// after playback has been awaited.
        /// </summary>
        private async void soundPlay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] wav =
                    await Task.Run(() => WaveSaver.SaveToArray(SourceChannel.Audio.Samples, SourceChannel.Audio.Freq));
                using (var player = new WavPlayer(wav))
                {
                    await player.Play();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void soundShow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new SoundWindow(SourceChannel.Audio.Samples, SourceChannel.Audio.Freq) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Redrawing with a data update raises the model's Updated event, so marker sizes follow
        /// the new plot size. Hidden plots are skipped.
        /// </summary>
        private void plot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (plot.IsVisible == true)
                {
                    plot.InvalidatePlot(true);
                }
            }
            catch { }
        }
    }
}
