/*
 * Draws two OxyPlot charts. The first is a heat map of counts over phase (0–360°) and amplitude,
 * overlaid with a sine wave and two horizontal trigger lines mirrored about zero. The second is a
 * cycle chart that plots, for each whole degree, the latest pulse amplitude and the highest
 * amplitude seen so far. Refresh and RefreshCycle update model data while holding DrawLock and the
 * model's SyncRoot, then post SyncRefresh or SyncRefreshCycle to the dispatcher, which attaches
 * each model to its view on the first pass and redraws it. CurrentMax and CurrentTrigger together
 * set the trigger line height, both from Refresh and from the TriggerTdrPercent callback. Clear
 * empties the per-degree arrays and redraws the heat map from an all-zero grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using HelixToolkit.Wpf.SharpDX;
using SharpDX;
using JalvaRel.Server.Diagnostic.Charts;

namespace PrpsDX
{
    /// <summary>
    /// Interaction logic for OnlinePRPDVLF.xaml
    /// </summary>
    public partial class OnlinePRPDVLF : UserControl
    {
        /// <summary>
        /// Taken first by Refresh and RefreshCycle before the model's SyncRoot; while a model is
        /// still null the second lock falls back to this same object, which Monitor allows because
        /// it is reentrant.
        /// </summary>
        private readonly object DrawLock = new object();
        /// <summary>
        /// Not running before the first completed Refresh, so the first call is never throttled.
        /// </summary>
        private Stopwatch RedrawWatch { get; } = new Stopwatch();
        /// <summary>
        /// NaN until a Refresh with data, or a percentage change made after CurrentMax is known;
        /// Clear sets it back to NaN.
        /// </summary>
        public double TriggerTdr { get; private set; } = Double.NaN;
        /// <summary>
        /// Larger absolute value of the last min and max passed with data, e.g. min -3 and max 2
        /// give 3.
        /// </summary>
        public double CurrentMax { get; private set; } = Double.NaN;

        /// <summary>
        /// One slot per whole degree 0..359; NaN means no pulse has landed there, otherwise the
        /// highest absolute amplitude since the last Clear.
        /// </summary>
        public double[] MaxAmp { get; } = new double[360];
        /// <summary>
        /// Latest absolute amplitude per degree; slots are set back to NaN by RefreshCycle when a
        /// batch no longer covers them.
        /// </summary>
        public double[] CurrAmp { get; } = new double[360];


        /// <summary>
        /// Mirrors TriggerTdrPercent; the start value 70 matches that property's default metadata.
        /// </summary>
        public int CurrentTrigger { get; private set; } = 70;

        /// <summary>
        /// Only the arrays are prepared here; both plot models are built lazily by the first
        /// Refresh or RefreshCycle call.
        /// </summary>
        public OnlinePRPDVLF()
        {
            InitializeComponent();

            plot.SetCustomController();
            plotCycle.SetCustomController();

            // NaN marks an empty degree, so the cycle chart draws no point there until a pulse
            // arrives.
            for (int i = 0; i < MaxAmp.Length; i++)
            {
                MaxAmp[i] = Double.NaN;
            }
            for (int i = 0; i < CurrAmp.Length; i++)
            {
                CurrAmp[i] = Double.NaN;
            }

        }

        public bool ForceZeroCenter { get; set; }
        public string YAxisUnits { get; set; }

        #region TriggerTdrPercent

        /// <summary>
        /// Trigger line height as a percentage of CurrentMax, e.g. CurrentMax 3 at 70 puts the
        /// lines at +2.1 and -2.1.
        /// </summary>
        public int TriggerTdrPercent
        {
            get { return (int)GetValue(TriggerTdrPercentProperty); }
            set { SetValue(TriggerTdrPercentProperty, value); }
        }

        public static readonly DependencyProperty TriggerTdrPercentProperty =
            DependencyProperty.Register(nameof(TriggerTdrPercent), typeof(int), typeof(OnlinePRPDVLF),
                new PropertyMetadata(70, TriggerTdrPercentPropertyChangedCallback));

        /// <summary>
        /// WPF calls this static handler; it forwards to the instance method only when the sender
        /// is this control type.
        /// </summary>
        private static void TriggerTdrPercentPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OnlinePRPDVLF control)
                control.TriggerTdrPercentPropertyChangedCallback();
        }

        private void TriggerTdrPercentPropertyChangedCallback()
        {
            try
            {
                // Until the first Refresh with data sets CurrentMax, the new percentage is only
                // stored in CurrentTrigger and the lines keep their positions until then.
                CurrentTrigger = TriggerTdrPercent;
                if (Double.IsNaN(CurrentMax))
                    return;

                // Same formula as in Refresh, so both paths place the lines at the same height.
                TriggerTdr = CurrentMax * (CurrentTrigger / 100.0);

                // The pair stays symmetric about zero because the heat map covers both polarities.
                TriggerTdrP.Y = TriggerTdr;
                TriggerTdrN.Y = -TriggerTdr;

                plot?.InvalidatePlot(true);
            }
            catch { }
        }
        #endregion


        /// <summary>
        /// Rows of data map to phase across X0..X1 = 0..360 and columns map to amplitude from min
        /// to max; each cell holds a count. Any exception is swallowed, and the UI redraw is posted
        /// only after the locks are released.
        /// </summary>
        public async void Refresh(uint[,] data, double min, double max)
        {
            try
            {

                // Calls arriving within 175 ms of the last completed refresh are dropped whole,
                // data included, rather than queued.
                if (RedrawWatch.IsRunning && RedrawWatch.ElapsedMilliseconds < 175)
                    return;

                lock (DrawLock)
                lock (Model?.SyncRoot ?? DrawLock)
                {
                    // A null grid gives 0 by 0 and takes the fallback branch below.
                    var rows = data?.GetLength(0) ?? 0;
                    var cols = data?.GetLength(1) ?? 0;


                    // Must run before the data branch because TriggerTdrP, TriggerTdrN, Heatmap
                    // and ColorAxis are only created here.
                    if (Model == null)
                        CreatePlotModel();

                    if (data != null)
                    {
                        CurrentMax = Math.Max(
                           Math.Abs(min),
                              Math.Abs(max));

                        TriggerTdr = CurrentMax * (CurrentTrigger / 100.0);

                        TriggerTdrP.Y = TriggerTdr;
                        TriggerTdrN.Y = -TriggerTdr;

                        // The old array is kept while its shape matches, otherwise a zeroed one of
                        // the new shape replaces it.
                        if (Heatmap.Data == null || Heatmap.Data.GetLength(0) != rows || Heatmap.Data.GetLength(1) != cols)
                        {
                            Heatmap.Data = new double[rows, cols];
                        }
                        else
                        {
                            // Clear positive cells for incremental update
                            for (int x = 0; x < rows; x++)
                            {
                                for (int y = 0; y < cols; y++)
                                {
                                    if (Heatmap.Data[x, y] > 0)
                                    {
                                        Heatmap.Data[x, y] = 0;
                                    }
                                }
                            }
                        }

                        // Overwritten with 0..1 further down when no cell in the grid is positive.
                        Heatmap.Y0 = min;
                        Heatmap.Y1 = max;


                        var sumYAxis = 0.0;
                        // Counts cells with a non-zero value; it alone picks which branch runs
                        // after the loop.
                        var sumCount = 0;

                        var curMax = 0u;
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < cols; j++)
                            {
                                if (data[i, j] > 0)
                                {
                                    // Maps the column index onto the amplitude range, e.g. 64
                                    // columns with min -1 and max 1 give -1 at j=0, about 0.016 at
                                    // j=32 and 1 at j=63.
                                    sumYAxis += Scale(j, 0, cols - 1, min, max);
                                    sumCount++;
                                    Heatmap.Data[i, j] = data[i, j];
                                    // Largest count in the grid, later used as the top of the
                                    // colour scale.
                                    if (data[i, j] > curMax)
                                        curMax = data[i, j];
                                }
                            }
                        }

                        if (sumCount > 0)
                        {
                            // The palette spans 0.001..curMax, so the busiest cell gets the
                            // darkest red and zero cells fall below Minimum and draw transparent.
                            ColorAxis.Maximum = curMax;
                            // The sine is rescaled to min..max so its peaks line up with the
                            // amplitude extremes of the grid.
                            DrawSin(min, max, Model);
                        }
                        else
                        {
                            // An all-zero grid, as sent by Clear, lands here; CurrentMax and the
                            // trigger lines were already updated above.
                            DrawSin(0, 1, Model);

                            Heatmap.Y0 = 0;
                            Heatmap.Y1 = 1;
                        }
                    }
                    else
                    {
                        // With null data, CurrentMax and the trigger lines keep their previous
                        // values.
                        DrawSin(0, 1, Model);

                        Heatmap.Y0 = 0;
                        Heatmap.Y1 = 1;
                    }
                }

                // SyncRefresh touches the PlotView, so it has to run on the control's dispatcher
                // thread.
                await Dispatcher.BeginInvoke(new Action(SyncRefresh));

                // Skipped when an exception is thrown, so the call after a failed pass is not
                // throttled.
                RedrawWatch.Restart();
            }
            catch { }

        }

        /// <summary>
        /// The empty list passed to RefreshCycle sets PreviousMaxPhase to 0. The zero grid then
        /// takes the data branch of Refresh, so CurrentMax becomes 1 and the lines move to plus and
        /// minus CurrentTrigger/100; Refresh's 175 ms throttle applies to this call too.
        /// </summary>
        public void Clear()
        {
            RefreshCycle(new List<(double, double, int)>());
            TriggerTdr = Double.NaN;

            for (int i = 0; i < MaxAmp.Length; i++)
            {
                MaxAmp[i] = Double.NaN;
                
            }
            for (int i = 0; i < CurrAmp.Length; i++)
            {
                CurrAmp[i] = Double.NaN;
            }
            Refresh(
                new uint[64, 64],
                0,
                1);

        }
        
        /// <summary>
        /// Highest ph of the previous RefreshCycle batch, or 0 after an empty one.
        /// </summary>
        public double PreviousMaxPhase { get; set; }
        /// <summary>
        /// ph is a phase in degrees and amp a signed amplitude; signalType is not read. There is no
        /// throttle here, unlike Refresh.
        /// </summary>
        public async void RefreshCycle(List<(double ph, double amp, int signalType)> pulses)
        {
            try
            {
                lock (DrawLock)
                lock (ModelCycle?.SyncRoot ?? DrawLock)
                {
                    if (ModelCycle == null)
                        CreatePlotModelCycle();


                    var maxImpCount = 0.0;
                    
                    if (pulses.Count > 0)
                    {
                        // Holds the highest ph in the batch, not a count of pulses.
                        maxImpCount = pulses.Select(p => (p.ph)).Max(p => p);
                    }

                    // если за 100мс пропала пачка импульсов - занулить их
                    //      пачек больше может не быть, а они отрисовываются по событию загрузки данных
                    for (int i = (int)PreviousMaxPhase + 1; i < maxImpCount; i++)
                    {
                        // E.g. a previous batch ending at 90 and this one ending at 200 clears
                        // degrees 91..199 before the new pulses are written.
                        CurrAmp[i] = Double.NaN;
                    }
                    
                    
                    PreviousMaxPhase = maxImpCount; 

                    if (pulses.Count > 0)
                    {
                        // Sorted by ascending phase, so when two pulses round to the same degree
                        // (9.8 and 10.2 both become 10), the later one's amplitude wins in
                        // CurrAmp.
                        foreach (var p in pulses.OrderBy(p => (p.ph)))
                        {

                            // 359.6 rounds to 360 and wraps to 0 through the modulo below;
                            // negative phases are clamped to 0 first.
                            var phase = (int)Math.Round(p.ph);
                            if (phase < 0) phase = 0;

                            phase %= 360;
                            
                            // Polarity is dropped, so the cycle chart plots magnitudes only.
                            var amp = Math.Abs(p.amp);
                            

                            // Math.Max returns NaN if either argument is NaN, so the first pulse
                            // at a degree has to seed the slot directly.
                            if (double.IsNaN( MaxAmp[phase]))
                            {
                                MaxAmp[phase] = amp;
                            }
                            else
                            {
                                MaxAmp[phase] = Math.Max(MaxAmp[phase], amp);
                            }

                            CurrAmp[phase] = amp;

                        }
                    }

                    // Both series are rebuilt from the arrays on every call, in ascending degree
                    // order, skipping NaN slots.
                    MaxAmpLine.Points.Clear();
                    CycleAmp.Points.Clear();

                    for (int i = 0; i < MaxAmp.Length; i++)
                    {
                        if (!double.IsNaN(MaxAmp[i]))
                        {
                            MaxAmpLine.Points.Add(
                                new DataPoint(i, MaxAmp[i]));

                        }
                    }

                    for (int i = 0; i < CurrAmp.Length; i++)
                    {
                        if (!double.IsNaN(CurrAmp[i]))
                        {
                            CycleAmp.Points.Add(
                            new DataPoint(i, CurrAmp[i]));
                        }
                    }

                    if (pulses.Count > 0)
                    {
                        // Uses the raw, unrounded highest phase of the batch.
                        CycleAnnotation.X = pulses.Max(i => i.ph);
                    }
                }

                await Dispatcher.BeginInvoke(new Action(SyncRefreshCycle));
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread. The first call attaches Model to the view, so the axis title at
        /// that point is whatever YAxisUnits held when the model was created; later calls copy a
        /// changed YAxisUnits onto the title.
        /// </summary>
        public void SyncRefresh()
        {
            try
            {
                if (plot.Model == null)
                {
                    plot.Model = this?.Model;
                }
                else
                {
                    if (Model.DefaultYAxis.Title != YAxisUnits)
                    {
                        Model.DefaultYAxis.Title = YAxisUnits;

                        // Reset also discards any zoom or pan the user applied to that axis.
                        Model.DefaultYAxis.Reset();
                    }
                }
                // Heat map cells were edited in place, so the series' cached image has to be
                // rebuilt from Data.
                Heatmap?.Invalidate();

                if (Model != null
                   && plot != null)
                    plot.InvalidatePlot(true);
            }
            catch { }
        }

        /// <summary>
        /// Same sequence as SyncRefresh, applied to the cycle view and its model.
        /// </summary>
        public void SyncRefreshCycle()
        {
            try
            {
                if (plotCycle.Model == null)
                {
                    plotCycle.Model = this?.ModelCycle;
                }
                else
                {
                    if (ModelCycle.DefaultYAxis.Title != YAxisUnits)
                    {
                        ModelCycle.DefaultYAxis.Title = YAxisUnits;

                        ModelCycle.DefaultYAxis.Reset();
                    }
                }
                plotCycle.InvalidatePlot(true);
            }
            catch { }
        }


        /// <summary>
        /// 256 colours from dark green to dark red; the contrast variant is not used here.
        /// </summary>
        static OxyPalette _palette = GetPalette(256, false);

        /// <summary>
        /// Interpolates the five anchor colours into numberOfColors evenly spread entries.
        /// </summary>
        private static OxyPalette GetPalette(int numberOfColors, bool Contrast)
        {
            return Contrast ? OxyPalette.Interpolate(numberOfColors, new OxyColor[]{ OxyColors.DarkBlue,
                                                                                OxyColors.Cyan,
                                                                                OxyColors.Yellow,
                                                                                OxyColors.Orange,
                                                                                OxyColors.Red }) :
                                            OxyPalette.Interpolate(numberOfColors, new OxyColor[]{OxyColors.DarkGreen,
                            OxyColors.YellowGreen,
                            OxyColors.Yellow,
                            OxyColors.Red,
                            OxyColors.DarkRed});
        }

        #region Model

        /// <summary>
        /// Null until the first Refresh, which builds it under DrawLock.
        /// </summary>
        public PlotModel Model { get; private set; }
        public PlotModel ModelCycle { get; private set; }

        public HeatMapSeries Heatmap { get; private set; }
        private bool _transparentBG = false;
        /// <summary>
        /// The view background changes at once, while the model background colours are only applied
        /// when a model is created, so the setting must be made before the first refresh to affect
        /// them.
        /// </summary>
        public bool TransparentBG
        {
            get => _transparentBG;
            set
            {
                if (_transparentBG == value)
                    return;

                _transparentBG = value;

                if (value)
                    plot.Background = Brushes.Transparent;
                else
                    plot.Background = Brushes.White;
            }
        }
        public LinearColorAxis ColorAxis { get; private set; }
        public LineAnnotation TriggerTdrP { get; private set; } // верхний срабатывания tdr
        public LineAnnotation TriggerTdrN { get; private set; } // нижний срабатывания tdr
        /// <summary>
        /// Copied into both trigger annotations only while CreatePlotModel runs.
        /// </summary>
        public string TriggerTdrText
        {
            get => (string)GetValue(TriggerTdrTextProperty);
            set => SetValue(TriggerTdrTextProperty, value);
        }

        public static readonly DependencyProperty TriggerTdrTextProperty = DependencyProperty.Register(
             "TriggerTdrText", typeof(string), typeof(OnlinePRPDVLF), new PropertyMetadata(default(string)));

        /// <summary>
        /// Axes are added in order: a hidden colour axis, a left value axis, then a bottom phase
        /// axis fixed to 0..360 with 45° major and 15° minor ticks. The 10 by 10 grid is a
        /// placeholder until Refresh supplies real data.
        /// </summary>
        private void CreatePlotModel()
        {
            var model = new PlotModel();

            if (TransparentBG)
            {
                model.Background = OxyColors.Transparent;
                model.PlotAreaBackground = OxyColors.White;
            }

            model.Axes.Add(ColorAxis = new LinearColorAxis
            {
                Position = AxisPosition.None,
                Palette = _palette,
            });

            // Counts above Maximum use the last palette colour, while zero cells, which fall below
            // Minimum 0.001, use the transparent LowColor.
            ColorAxis.HighColor = _palette.Colors[_palette.Colors.Count - 1];
            ColorAxis.LowColor = OxyColors.Transparent;
            ColorAxis.Minimum = 0.001;
            ColorAxis.IsAxisVisible = false;
            ColorAxis.TitleFontSize = 1;
            ColorAxis.TitleColor = OxyColors.Transparent;

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                TextColor = OxyColors.Red,

                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                Title= YAxisUnits,
            });

            model.Axes.Add(new LinearAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),

                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                TextColor = OxyColors.Blue,

                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,

                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                Minimum = 0,
                Maximum = 360,
                MajorStep = 45,
                MinorStep = 15,
                StringFormat = "#°",
            });

            // With Center coordinates, X0 and X1 are the centres of the first and last rows, e.g.
            // 64 rows put cell centres about 5.71° apart.
            Heatmap = new HeatMapSeries
            {
                Interpolate = false,
                CoordinateDefinition = HeatMapCoordinateDefinition.Center,
                Data = new double[10, 10],
                X0 = 0,
                X1 = 360,
                Y0 = 0,
                Y1 = 1
            };
            model.Series.Add(Heatmap);
            // Starts with a 0..1 sine to match the initial Y0..Y1 of the heat map.
            DrawSin(0, 1, model);
            model.Updated += Model_Updated;

            // Both lines start at Y=0 until a trigger level is computed.
            model.Annotations.Add(TriggerTdrP = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 0,
                StrokeThickness = 1,
                Color = OxyColors.Red,

                Text = TriggerTdrText,
            });
            model.Annotations.Add(TriggerTdrN = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 0,
                StrokeThickness = 1,
                Color = OxyColors.Red,

                Text = TriggerTdrText,
            });
            Model = model;
        }

        public AreaSeries CycleAmp { get; private set; }
        public LineSeries MaxAmpLine { get; private set; }
        public LineAnnotation CycleAnnotation { get; private set; }

        /// <summary>
        /// Same axes as the heat map chart but with no colour axis. The dashed maximum line is
        /// added first, so the current amplitude area draws over it.
        /// </summary>
        private void CreatePlotModelCycle()
        {
            var model = new PlotModel();

            if (TransparentBG)
            {
                model.Background = OxyColors.Transparent;
                model.PlotAreaBackground = OxyColors.White;
            }

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                TextColor = OxyColors.Red,

                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                Title= YAxisUnits,
            });

            model.Axes.Add(new LinearAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),

                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                TextColor = OxyColors.Blue,

                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,

                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                Minimum = 0,
                Maximum = 360,
                MajorStep = 45,
                MinorStep = 15,
                StringFormat = "#°",
            });

            // Decimate merges points that fall in the same pixel column.
            MaxAmpLine = new LineSeries
            {
                LineStyle = LineStyle.Dash,
                StrokeThickness = 1,
                Decimator = Decimator.Decimate,

                Color = OxyColors.Red,
            };
            model.Series.Add(MaxAmpLine);

            // Points2 is left empty, so the area is filled down to the series' constant baseline.
            CycleAmp = new AreaSeries
            {
                StrokeThickness = 2,
                Decimator = Decimator.Decimate,
                Color = OxyColors.DodgerBlue,
                Color2 = OxyColor.FromAColor(128, OxyColors.DodgerBlue),
            };
            model.Series.Add(CycleAmp);

            // Sits at X=0 until RefreshCycle receives pulses.
            model.Annotations.Add(CycleAnnotation = new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                StrokeThickness = 1,
                Color = OxyColors.Red,
            });
            ModelCycle = model;
            model.Updated += ModelCycle_Updated;
        }

        private void ModelCycle_Updated(object sender, EventArgs e)
        {
            UpdatePlotParameters(ModelCycle);
        }

        private void Model_Updated(object sender, EventArgs e)
        {
            UpdatePlotParameters(Model);
        }

        /// <summary>
        /// Runs after every model update: if zooming or panning has pushed the phase axis outside
        /// 0..360, e.g. a pan to -10, the axis is reset to its full range.
        /// </summary>
        private void UpdatePlotParameters(PlotModel model)
        {
            try
            {
                if (model != null &&
                    model.DefaultXAxis != null)
                {
                    if (model.DefaultXAxis.ActualMaximum > 360)
                        model.DefaultXAxis.Reset();
                    if (model.DefaultXAxis.ActualMinimum < 0)
                        model.DefaultXAxis.Reset();
                }
            }
            catch { }
        }

        /// <summary>
        /// Linear mapping with clamping, e.g. Scale(0, -1, 1, 2, 6) gives 4. An empty input range
        /// gives NaN or infinity, which returns minScale.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                return minScale;
            }

            if (result < minScale)
            {
                return minScale;
            }

            if (result > maxScale)
            {
                return maxScale;
            }

            return result;
        }

        /// <summary>
        /// Builds 181 points, from 0° to 360° in steps of 2, with the sine mapped from -1..1 onto
        /// min..max, e.g. min -3 and max 3 give 3 at 90°. The old series is removed before the new
        /// one is added last, so the sine draws above the heat map.
        /// </summary>
        private static void DrawSin(double min, double max, PlotModel Model)
        {
            try
            {
                if (Model != null)
                {
                    var sinSeries = new LineSeries
                    {
                        StrokeThickness = 1,
                        Color = OxyColors.DodgerBlue,
                        Tag = "SIN"  // используется для быстрого поиска серии
                    };

                    var phase = 0.0d;
                    var sample = 0.0d;
                    var list = new List<DataPoint>();

                    for (double i = 0; i <= 360; i += 2)
                    {
                        phase = i;
                        sample = Scale(Math.Sin(Math.PI / 180 * i), -1, 1, min, max);

                        list.Add(new DataPoint(phase, sample));
                    }

                    foreach (var point in list.OrderBy(i => i.X))
                    {
                        sinSeries.Points.Add(point);
                    }

                    // удаление старого sin перед вставкой новой шахматки
                    foreach (var s in Model.Series.OfType<LineSeries>().Where(s => (s.Tag as string) == "SIN")
                            .ToArray())
                    {
                        // ToArray above takes a snapshot first, because removing items from Series
                        // while enumerating it would throw.
                        Model.Series.Remove(s);
                    }

                    Model.Series.Add(sinSeries);
                }
            }
            catch { }
        }
        #endregion
    }

    internal static class OxyTools
    {
        /// <summary>
        /// Replaces the view's default mouse bindings: left drag zooms to a rectangle, middle
        /// tracks, right pans. Escape resets the view, and the keypad plus and minus keys zoom in
        /// and out.
        /// </summary>
        public static void SetCustomController(this PlotView view)
        {
            try
            {
                var controller = new PlotController();
                controller.UnbindMouseDown(OxyMouseButton.Left);
                controller.UnbindMouseDown(OxyMouseButton.Middle);
                controller.UnbindMouseDown(OxyMouseButton.Right);

                controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
                controller.BindMouseDown(OxyMouseButton.Middle, PlotCommands.SnapTrack);
                controller.BindMouseDown(OxyMouseButton.Right, PlotCommands.PanAt);

                // Bindings with a click count of 2 are separate gestures from the single clicks
                // bound above, so a double right click resets and a double left click tracks.
                controller.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
                controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.SnapTrack);
                controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift, PlotCommands.SnapTrack);

                controller.BindKeyDown(OxyKey.Escape, PlotCommands.Reset);
                controller.BindKeyDown(OxyKey.Add, PlotCommands.ZoomIn);
                controller.BindKeyDown(OxyKey.Subtract, PlotCommands.ZoomOut);

                // Touch input is routed to CustomTouchManipulator instead of the default touch
                // handling.
                controller.BindTouchDown(new DelegatePlotCommand<OxyTouchEventArgs>((v, c, args) =>
                    c.AddTouchManipulator(v, new CustomTouchManipulator(v), args)));

                view.Controller = controller;
            }
            catch { }
        }
    }
}
