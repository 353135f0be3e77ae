/*
 * Draws a time-domain reflectometry waveform in an OxyPlot view: the averaged pulse as a line, red
 * vertical markers at the calculated pulse delays, an end-of-cable marker, and markers for the
 * pulses expected from a slider-chosen position. Setting Context copies the control's properties
 * into the context and queues StartRedraw on a worker task. That task builds or updates
 * CurrentModel under a shared lock, then queues SyncPlotModel on the dispatcher to attach or
 * refresh the view. SliderPosition and StartOffset changes redraw only the slider markers, and new
 * contexts are ignored for 200 ms after each such change. Changes to Tree, SelectedGroup,
 * LineLenght or ShortFactor discard CurrentModel, so the next redraw builds a new one.
 */
using JalvaRel.Data.RFM;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public partial class TdrWaveformControl
    {
        /// <summary>
        /// Culture of the thread that constructs the control. Worker redraws set it as both their
        /// culture and UI culture, so resource text and number formatting on the worker follow that
        /// thread.
        /// </summary>
        private readonly CultureInfo _culture;
        /// <summary>
        /// Serialises model building, model updates and slider-marker changes between the worker
        /// task and the UI thread. Monitor locks are re-entrant, so the nested lock(_lock) in the
        /// helpers that StartRedraw calls does not block.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Set by each slider or start-offset change and cleared by the timer tick 200 ms after the
        /// last one; while it is set, ContextChanged and StartRedraw skip redraws. The tick only
        /// clears the flag and starts no redraw, so a context set inside that window is drawn only
        /// when Context changes again.
        /// </summary>
        private bool _isUpdateLocked = false;
        /// <summary>
        /// True while StartRedraw builds or updates the model on the worker; slider handling and
        /// the invalidate-only sync return early while it is set.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// Tag on slider-derived markers, so HandleDefectSliderPositionChanged can remove the
        /// previous set and leave the delay and end-of-cable markers alone.
        /// </summary>
        private const string MANUALLINETAG = "DEFECT";
        /// <summary>
        /// Tag on the end-of-cable marker; it differs from MANUALLINETAG, so the slider cleanup
        /// leaves that marker in place.
        /// </summary>
        private const string ENDOFLINE = "ENDOFLINE";

        /// <summary>
        /// Debounce timer: each slider change stops and restarts it, so its tick comes 200 ms after
        /// the last change. A DispatcherTimer ticks on the dispatcher of the thread that created
        /// it, here the control's thread.
        /// </summary>
        private readonly DispatcherTimer _updateLock = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(200) };

        public TdrWaveformControl()
        {
            _culture = Thread.CurrentThread.CurrentCulture;
            InitializeComponent();
            plot.SetCustomController();
            _updateLock.Tick += _updateLock_Tick;
        }

        #region Свойства

        /// <summary>
        /// Setting a new context triggers ContextChangedCallback. WPF invokes the callback only
        /// when the value differs, so reassigning the same instance does not redraw.
        /// </summary>
        public TdrWaveformContext Context
        {
            get
            {
                return (TdrWaveformContext)GetValue(ContextProperty);
            }
            set
            {
                SetValue(ContextProperty, value);
            }
        }

        public static readonly DependencyProperty ContextProperty =
            DependencyProperty.Register(
                "Context",
                typeof(TdrWaveformContext),
                typeof(TdrWaveformControl),
                new PropertyMetadata(null, ContextChangedCallback));

        /// <summary>
        /// Changing it only discards CurrentModel; the drawing code here never reads its value.
        /// </summary>
        public TdrProcessingResultWrapper SelectedGroup
        {
            get
            {
                return (TdrProcessingResultWrapper)GetValue(SelectedGroupProperty);
            }
            set
            {
                SetValue(SelectedGroupProperty, value);
            }
        }

        public static readonly DependencyProperty SelectedGroupProperty =
            DependencyProperty.Register(
                "SelectedGroup",
                typeof(TdrProcessingResultWrapper),
                typeof(TdrWaveformControl),
                new PropertyMetadata(null, ResetCallback));


        /// <summary>
        /// Position passed to GetPossiblePulses; every change goes through the debounced
        /// SliderPositionChanged path. A value of 0 makes StartRedraw skip the slider markers,
        /// though changing the value to 0 still draws them through this path.
        /// </summary>
        public double SliderPosition
        {
            get
            {
                return (double)GetValue(SliderPositionProperty);
            }
            set
            {
                SetValue(SliderPositionProperty, value);
            }
        }

        public static readonly DependencyProperty SliderPositionProperty =
            DependencyProperty.Register(
                "SliderPosition",
                typeof(double),
                typeof(TdrWaveformControl),
                new PropertyMetadata(0.0d, SliderPositionChangedCallback));

        /// <summary>
        /// Shares the slider callback, so a change shifts the slider markers and also starts the
        /// 200 ms lock. It is added to the marker base time in HandleDefectSliderPositionChanged.
        /// </summary>
        public double StartOffset
        {
            get
            {
                return (double)GetValue(StartOffsetProperty);
            }
            set
            {
                SetValue(StartOffsetProperty, value);
            }
        }

        public static readonly DependencyProperty StartOffsetProperty =
            DependencyProperty.Register(
                "StartOffset",
                typeof(double),
                typeof(TdrWaveformControl),
                new PropertyMetadata(0.0d, SliderPositionChangedCallback));

        /// <summary>
        /// Supplies the joints along the main path to SelectElements; a change discards
        /// CurrentModel.
        /// </summary>
        public JalvaRel.Location.LocationTree Tree
        {
            get
            {
                return (JalvaRel.Location.LocationTree)GetValue(TreeProperty);
            }
            set
            {
                SetValue(TreeProperty, value);
            }
        }

        public static readonly DependencyProperty TreeProperty =
            DependencyProperty.Register(
                "Tree",
                typeof(JalvaRel.Location.LocationTree),
                typeof(TdrWaveformControl),
                new PropertyMetadata(null, ResetCallback));

        public double SensorPosition
        {
            get
            {
                return (double)GetValue(SensorPositionProperty);
            }
            set
            {
                SetValue(SensorPositionProperty, value);
            }
        }

        /// <summary>
        /// Has no change callback, so a new value takes effect only at the next Setup, which comes
        /// from the next context, slider or offset change.
        /// </summary>
        public static readonly DependencyProperty SensorPositionProperty =
            DependencyProperty.Register(
                "SensorPosition",
                typeof(double),
                typeof(TdrWaveformControl),
                new PropertyMetadata(0.0d));


        public IList<JalvaRel.Data.RFM.CalculatedPulseDelay> Delays
        {
            get
            {
                return (IList<JalvaRel.Data.RFM.CalculatedPulseDelay>)GetValue(DelaysProperty);
            }
            set
            {
                SetValue(DelaysProperty, value);
            }
        }

        /// <summary>
        /// Has no change callback either. Each item gives a red marker at Delay plus Offset, and
        /// the item with the smallest Delay anchors the end-of-cable marker. A null list makes
        /// redraws throw inside their catch blocks, so nothing is drawn.
        /// </summary>
        public static readonly DependencyProperty DelaysProperty =
            DependencyProperty.Register(
                "Delays",
                typeof(IList<JalvaRel.Data.RFM.CalculatedPulseDelay>),
                typeof(TdrWaveformControl),
                new PropertyMetadata(null));

        public double LineLenght
        {
            get
            {
                return (double)GetValue(LineLenghtProperty);
            }
            set
            {
                SetValue(LineLenghtProperty, value);
            }
        }

        /// <summary>
        /// Cable length that is passed with ShortFactor to compute the end-of-cable offset and the
        /// expected pulses. It defaults to 500, and a change discards CurrentModel.
        /// </summary>
        public static readonly DependencyProperty LineLenghtProperty =
            DependencyProperty.Register(
                "LineLenght",
                typeof(double),
                typeof(TdrWaveformControl),
                new PropertyMetadata((double)500, ResetCallback));

        public double ShortFactor
        {
            get
            {
                return (double)GetValue(ShortFactorProperty);
            }
            set
            {
                SetValue(ShortFactorProperty, value);
            }
        }

        /// <summary>
        /// Passed unchanged to GetDoubleFlight and GetPossiblePulses; a change discards
        /// CurrentModel.
        /// </summary>
        public static readonly DependencyProperty ShortFactorProperty =
            DependencyProperty.Register(
                "ShortFactor",
                typeof(double),
                typeof(TdrWaveformControl),
                new PropertyMetadata(1.89, ResetCallback));

        #endregion

        private static void ResetCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TdrWaveformControl c)
            {
                c.ResetCallback();
            }
        }

        public PlotModel CurrentModel { get; private set; }

        /// <summary>
        /// Only drops the model reference. The view keeps showing the old model until the next
        /// redraw builds a new one and SyncPlotModel attaches it with create set. Taking _lock
        /// makes a worker redraw in progress finish with the old model first.
        /// </summary>
        private void ResetCallback()
        {
            lock (_lock)
            {
                try
                {
                    CurrentModel = null;
                }
                catch
                {
                }
            }
        }

        private static void SliderPositionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TdrWaveformControl c)
            {
                c.SliderPositionChanged();
            }
        }

        /// <summary>
        /// Runs on the UI thread for SliderPosition or StartOffset changes. It first restarts the
        /// debounce, so redraws stay suppressed while the slider moves. It then refreshes the
        /// context snapshot and, only when a model is shown and no worker is building one, redraws
        /// the slider markers synchronously.
        /// </summary>
        private void SliderPositionChanged()
        {
            try
            {
                _isUpdateLocked = true;
                // Stop followed by Start resets the interval, so the tick is measured from this
                // change.
                _updateLock.Stop();
                _updateLock.Start();
                if (Context == null)
                {
                    return;
                }
                // Copies the new slider and offset values into the context that
                // HandleDefectSliderPositionChanged reads.
                Context.Setup(this);
                if (plot.Model == null)
                {
                    return;
                }
                if (_isUpdating)
                {
                    return;
                }
                if (CurrentModel != null)
                {
                    HandleDefectSliderPositionChanged(CurrentModel, Context);
                    // InvalidatePlot(true) makes the view re-read the series and annotations
                    // instead of only repainting.
                    plot.InvalidatePlot(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends the lock window; the timer fires once per burst of changes because it stops itself
        /// here.
        /// </summary>
        private void _updateLock_Tick(object sender, EventArgs e)
        {
            _updateLock.Stop();
            _isUpdateLocked = false;
        }

        private static void ContextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TdrWaveformControl c)
            {
                c.ContextChanged();
            }
        }

        /// <summary>
        /// Snapshots the control's properties into the context on the UI thread, because dependency
        /// properties can only be read there. It then queues StartRedraw on the thread pool with
        /// the context as its state.
        /// </summary>
        private void ContextChanged()
        {
            try
            {
                if (Context != null)
                {
                    Context.Setup(this);
                    if (_isUpdateLocked)
                    {
                        return;
                    }
                    Task.Factory.StartNew(StartRedraw, Context);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a worker. It builds a new model when CurrentModel was discarded or never made,
        /// and otherwise updates the existing model in place. It then adds slider markers if a
        /// slider position is set, and queues SyncPlotModel with a flag telling whether the model
        /// is new.
        /// </summary>
        private void StartRedraw(object state)
        {
            // Checked before and again inside the lock, so a slider change made while this task
            // waited for _lock cancels it.
            if (_isUpdateLocked)
            {
                return;
            }
            lock (_lock)
            {
                if (_isUpdateLocked)
                {
                    return;
                }
                try
                {
                    _isUpdating = true;
                    if (state is TdrWaveformContext c)
                    {
                        bool create = false;
                        if (CurrentModel == null)
                        {
                            CurrentModel = GetSumPlotModel(c);
                            create = true;
                        }
                        else
                        {
                            UpdateSumPlotModel(CurrentModel, c);
                        }
                        if (CurrentModel != null)
                        {
                            // At position zero no slider markers are added. When Avg had samples,
                            // UpdateSumPlotModel has already cleared any earlier ones.
                            if (c.SliderPosition != 0)
                            {
                                HandleDefectSliderPositionChanged(CurrentModel, c);
                            }
                        }
                        // The plot control belongs to the UI thread, so attaching or invalidating
                        // is dispatched. BeginInvoke does not wait, so the lock is released
                        // without waiting for the UI.
                        Dispatcher.BeginInvoke(new Action<bool>(SyncPlotModel), create);
                    }
                }
                catch
                {
                    // неизвестная ошибка
                }
                finally
                {
                    
                    _isUpdating = false;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. A new model must be assigned to the view; an updated one is
        /// already attached and only needs InvalidatePlot(true).
        /// </summary>
        private void SyncPlotModel(bool create)
        {
            try
            {
                if (create)
                {
                    plot.Model = CurrentModel;
                }
                else
                {
                    // Skipped while another worker redraw is under way; that redraw queues its own
                    // sync when it finishes without error.
                    if (_isUpdating)
                    {
                        return;
                    }
                    plot.InvalidatePlot(true);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Builds a vertical marker at x on the time axis. With behind set, the marker sits under
        /// the waveform, but every call in this control passes false, so markers draw above it.
        /// Text, when given, is drawn in black.
        /// </summary>
        private static LineAnnotation GetAnnotation(double x, OxyColor color, double thickness, bool behind = true, string text = null)
        {
            var annotation = new LineAnnotation() { Type = LineAnnotationType.Vertical };
            if (behind)
            {
                annotation.Layer = AnnotationLayer.BelowSeries;
            }
            annotation.X = x;
            annotation.Color = color;
            annotation.StrokeThickness = thickness;
            if (!string.IsNullOrEmpty(text))
            {
                annotation.TextColor = OxyColors.Black;
                annotation.Text = text;
            }
            return annotation;
        }

        /// <summary>
        /// The averaged waveform's line. Decimate thins the points to roughly one per screen pixel
        /// column, which keeps long waveforms fast to render.
        /// </summary>
        private static FilteredLine CreateAveragedLine()
        {
            return new FilteredLine
            {
                StrokeThickness = 2,
                Color = OxyColors.Blue,
                Decimator = Decimator.Decimate,
                Title = Tools.Properties.Resources.AveragedPulses
            };
        }

        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps the result to
        /// that range. Example: value 5 in 0..10 onto 0..100 gives 50, and value 15 gives 150,
        /// which is clamped to 100. When min equals max, the division gives NaN or infinity, which
        /// returns minScale.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double res = minScale + ((value - min) / (max - min) * (maxScale - minScale));
            if (double.IsNaN(res) || double.IsInfinity(res))
            {
                return minScale;
            }
            if (res < minScale)
            {
                return minScale;
            }
            if (res > maxScale)
            {
                return maxScale;
            }
            return res;
        }

        /// <summary>
        /// Returns a new array of the same size with the column order of each row reversed. Each
        /// value is replaced by its absolute value to the power 0.9, which slightly compresses
        /// large magnitudes. Example: row {1, -32, 0} becomes {0, about 22.6, 1}.
        /// </summary>
        private static double[,] Reverse(double[,] data)
        {
            int x = data.GetLength(0);
            int y = data.GetLength(1);
            double[,] res = new double[x, y];
            for (int i = 0; i < x; i++)
            {
                for (int j = 0; j < y; j++)
                {
                    res[i, (y - 1) - j] = Math.Pow(Math.Abs(data[i, j]), 0.9);
                }
            }
            return res;
        }

        /// <summary>
        /// Refreshes an attached model in place: annotations are rebuilt from the current delays
        /// and the first line series is refilled from Avg. Holding the model's SyncRoot keeps the
        /// view from rendering half-rebuilt data. With a null or empty Avg nothing changes, so the
        /// previous waveform and markers stay.
        /// </summary>
        private void UpdateSumPlotModel(PlotModel model, TdrWaveformContext context)
        {
            lock (_lock)
            lock (model.SyncRoot)
            {
                // This runs on the worker thread, so the captured culture is applied before
                // resource text is read.
                Thread.CurrentThread.CurrentCulture = _culture;
                Thread.CurrentThread.CurrentUICulture = _culture;
                if (context.Avg != null && context.Avg.Length != 0)
                {
                    int c = 0;
                    // Removes every annotation, slider markers included; StartRedraw adds those
                    // back afterwards when SliderPosition is non-zero.
                    model.Annotations.Clear();
                    foreach (var d in context.Delays)
                    {
                        // Markers are 1.1 thick here, compared with 2 in a newly built model.
                        var an = GetAnnotation(d.Delay + d.Offset, OxyColors.Red, 1.1, false);
                        if (d.Amp > 0.001 && c < 5)
                        {
                            c++;
                        }
                        model.Annotations.Add(an);
                    }

                    // Although the variable is named max, an ascending OrderBy with FirstOrDefault
                    // picks the delay with the smallest Delay, and an empty list gives null and no
                    // end-of-cable marker. The marker sits one double flight time beyond that
                    // pulse: Delay 10, Offset 2 and a flight of 50 give X = 62.
                    var max = context.Delays.OrderBy(d => d.Delay).FirstOrDefault();
                    if (max != null)
                    {
                        model.Annotations.Add(new LineAnnotation()
                        {
                            Text = Tools.Properties.Resources.EndOfCable,
                            TextColor = OxyColors.White,
                            Type = LineAnnotationType.Vertical,
                            Layer = AnnotationLayer.AboveSeries,
                            Color = OxyColors.Purple,
                            StrokeThickness = 1.1,
                            Tag = ENDOFLINE,
                            X = max.Delay + max.Offset + CWTReflectometer.GetDoubleFlight(context.LineLenght, context.ShortFactor)
                        });
                    }

                    // The update reuses the first line series, created in GetSumPlotModel or
                    // here when the first waveform was empty, so the series object is never replaced.
                    var s = model.Series.OfType<LineSeries>().FirstOrDefault();
                    if (s == null)
                    {
                        s = CreateAveragedLine();
                        model.Series.Add(s);
                    }
                    // x is the sample index times Dt, on the axis titled in nanoseconds; y is
                    // scaled by 1000 for the axis titled in millivolts. Example: Dt 0.5 and i 4
                    // give x 2.0, and a sample of 0.012 gives y 12.
                    s.Points.Clear();
                    for (int i = 0; i < context.Avg.Length; i++)
                    {
                        s.Points.Add(new DataPoint(i * context.Dt, (context.Avg[i]) * 1000));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh model with a legend, a left amplitude axis, a bottom time axis, the delay
        /// markers, the end-of-cable marker, and the averaged line when Avg has samples. Unlike
        /// UpdateSumPlotModel, it takes no SyncRoot lock, because the model is not yet attached to
        /// a view.
        /// </summary>
        private PlotModel GetSumPlotModel(TdrWaveformContext context)
        {
            lock (_lock)
            {
                Thread.CurrentThread.CurrentCulture = _culture;
                Thread.CurrentThread.CurrentUICulture = _culture;

                var model = new PlotModel();

                model.Legends.Add(new Legend { LegendPosition = LegendPosition.TopRight });
                model.Axes.Add(new LinearAxis
                {
                    TickStyle = TickStyle.Inside,

                    Position = AxisPosition.Left,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                    Title = $"{Tools.Properties.Resources.Amplitude}, {Tools.Properties.Resources.mV}"
                });
                model.Axes.Add(new LinearAxis
                {
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                    Position = AxisPosition.Bottom,
                    AxisTitleDistance = 0,
                    Title = $"{Tools.Properties.Resources.Time}, {Tools.Properties.Resources.Ns}",
                    TickStyle = TickStyle.Inside
                });

                // A null Delays list throws here. StartRedraw's catch swallows the exception and
                // CurrentModel stays null, so the next context starts over with a new model.
                foreach (var d in context.Delays)
                {
                    model.Annotations.Add(GetAnnotation(d.Delay + d.Offset, OxyColors.Red, 2, false));
                }

                var max = context.Delays.OrderBy(d => d.Delay).FirstOrDefault();
                if (max != null)
                {
                    // Placed the same way as in UpdateSumPlotModel, but without the white text
                    // color set there.
                    model.Annotations.Add(new LineAnnotation()
                    {
                        Text = Tools.Properties.Resources.EndOfCable,
                        Type = LineAnnotationType.Vertical,
                        Layer = AnnotationLayer.AboveSeries,
                        Color = OxyColors.Purple,
                        StrokeThickness = 1.1,
                        Tag = ENDOFLINE,
                        X = max.Delay + max.Offset + CWTReflectometer.GetDoubleFlight(context.LineLenght, context.ShortFactor)
                    });
                }
                // With no samples the model has no series; UpdateSumPlotModel adds one later if a
                // context with samples arrives.
                if (context.Avg != null && context.Avg.Length != 0)
                {
                    var s = CreateAveragedLine();

                    for (int i = 0; i < context.Avg.Length; i++)
                    {
                        s.Points.Add(new DataPoint(i * context.Dt, (context.Avg[i]) * 1000));
                    }
                    model.Series.Add(s);
                }
                return model;
            }
        }

        /// <summary>
        /// Replaces the slider markers. It asks GetPossiblePulses for the pulses expected from the
        /// joints on the main path, using the slider position, line length, short factor and sensor
        /// position, and draws each pulse at its delay shifted by a base time. An exception thrown
        /// before the removal, such as from a null Tree or Delays, leaves the existing markers as
        /// they were.
        /// </summary>
        private void HandleDefectSliderPositionChanged(PlotModel model, TdrWaveformContext context)
        {
            lock (_lock)
            {
                try
                {
                    if (model == null)
                    {
                        return;
                    }
                    var events = context.SelectElements();
                    var res = CWTReflectometer.GetPossiblePulses(events, context.SliderPosition, context.LineLenght, context.ShortFactor, 1.0, context.SensorPosition);

                    // The base time is the single delay's Delay when there is one, otherwise the
                    // smallest Offset among the delays, with StartOffset then added. Example:
                    // Offsets 3 and 5 with StartOffset 2 give 5, so a pulse with Delay 10 is drawn
                    // at 15. With no delays the base time is just StartOffset.
                    double avgStart = 0.0;
                    if (context.Delays.Count > 0)
                    {
                        if (context.Delays.Count == 1)
                        {
                            avgStart = context.Delays[0].Delay;
                        }
                        else
                        {
                            avgStart = context.Delays.Min(d => d.Offset);
                        }
                    }
                    avgStart += context.StartOffset;

                    // A redraw runs this on a worker thread, so the model is changed under its
                    // SyncRoot, which the view holds while it renders.
                    lock (model.SyncRoot)
                    {
                        // ToArray copies the matching annotations first, so removing them does not
                        // change the collection while it is being enumerated.
                        foreach (var remToRemove in model.Annotations.Where(a => a.Tag is string && (string)a.Tag == MANUALLINETAG).ToArray())
                        {
                            model.Annotations.Remove(remToRemove);
                        }

                        foreach (var ann in res)
                        {
                            var x = ann.Delay + avgStart;
                            var color = OxyColors.Black;
                            string text = null;
                            // Only the pulse-start and far-end reflection types get a color and a
                            // label; any other type is drawn black without text.
                            switch (ann.Type)
                            {
                                case RfmModelResultType.StartOfPulse:
                                    color = OxyColors.Purple;
                                    text = Tools.Properties.Resources.StartOfPulse;
                                    break;
                                case RfmModelResultType.ReflectionFromFarEnd:
                                    color = OxyColors.DodgerBlue;
                                    text = Tools.Properties.Resources.ReflectionFromFarEnd;
                                    break;
                            }
                            var an = GetAnnotation(x, color, 1.1, false, text);
                            an.Tag = MANUALLINETAG;
                            model.Annotations.Add(an);
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Carries the waveform data fixed at construction, plus a snapshot of the control's settings
    /// that Setup refreshes, so worker code reads settings without touching the control.
    /// </summary>
    public class TdrWaveformContext
    {
        public TdrWaveformContext(double[] avg, double[,] matrix, double dt, double cutoff)
        {
            Avg = avg;
            Matrix = matrix;
            Dt = dt;
            Cutoff = cutoff;
        }
        /// <summary>
        /// Must run on the control's thread, because it reads dependency properties; the control
        /// calls it on each Context set and each slider or offset change. It assigns references, so
        /// Tree and Delays are the control's own objects and are not copied.
        /// </summary>
        public void Setup(TdrWaveformControl control)
        {
            Tree = control.Tree;
            SensorPosition = control.SensorPosition;
            Delays = control.Delays;
            LineLenght = control.LineLenght;
            ShortFactor = control.ShortFactor;
            StartOffset = control.StartOffset;
            SliderPosition = control.SliderPosition;
        }

        public double[] Avg { get; }
        public double[,] Matrix { get; }
        public double Dt { get; }
        public double Cutoff { get; }

        public JalvaRel.Location.LocationTree Tree { get; set; }

        public double SensorPosition { get; set; }

        public IList<JalvaRel.Data.RFM.CalculatedPulseDelay> Delays { get; set; }

        public double LineLenght { get; set; }

        public double ShortFactor { get; set; }

        public double StartOffset { get; set; }

        public double SliderPosition { get; set; }

        /// <summary>
        /// Turns the joints on the tree's main path into line elements, in path order, each
        /// carrying the joint type and its absolute distance. It throws when Tree is null, and the
        /// caller's catch absorbs the exception.
        /// </summary>
        public CWTReflectometer.LineElement[] SelectElements()
        {
            return Tree.GetMainPath().Where(p => p.Type == JalvaRel.Location.LocationTreeItemType.Joint).Select(i => new CWTReflectometer.LineElement()
            {
                Type = i.JointType,
                Meters = Tree.AbsDistance(i)
            }).ToArray();
        }
    }
}
