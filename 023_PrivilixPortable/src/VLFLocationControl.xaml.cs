/*
 * Draws a location tree in a designer element and, on an OxyPlot chart beside it, plots
 * (amplitude, offset) points coloured by how crowded their neighbourhood is. Any change to the
 * three dependency properties stores the line length, clears the buffered points, redraws the tree
 * and builds a fresh plot model with axes, a scatter series and four vertical markers. Points then
 * arrive through AppendData, which keeps the newest 5000, moves the markers to the most populated
 * offset bins and recolours every point before queuing a repaint. Points appended before the first
 * model exists are buffered without being drawn, and the next rebuild clears them.
 */
namespace Privilix.Portable
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using JalvaRel.Location;
    using JalvaRel.Server.Diagnostic.Charts;
    using JalvaRel.Server.Diagnostic.Tools;
    using JalvaRel.Server.Diagnostic.Tools.Properties;
    using OxyPlot;
    using OxyPlot.Annotations;
    using OxyPlot.Axes;
    using OxyPlot.Series;
    using OxyPlot.Wpf;
    using HorizontalAlignment = OxyPlot.HorizontalAlignment;

    /// <summary>
    /// Логика взаимодействия для VLFLocationControl.
    /// </summary>
    public partial class VLFLocationControl
    {
        // ReSharper disable once InconsistentNaming
        public static readonly DependencyProperty LineLenghtProperty = DependencyProperty.Register(
            nameof(LineLenght),
            typeof(double),
            typeof(VLFLocationControl),
            new PropertyMetadata(500.0, PropertyChangedCallback));

        // ReSharper disable once InconsistentNaming
        public static readonly DependencyProperty ShortFactorProperty = DependencyProperty.Register(
            nameof(ShortFactor),
            typeof(double),
            typeof(VLFLocationControl),
            new PropertyMetadata(1.8, PropertyChangedCallback));

        // ReSharper disable once InconsistentNaming
        public static readonly DependencyProperty TreeProperty = DependencyProperty.Register(
            nameof(Tree),
            typeof(LocationTree),
            typeof(VLFLocationControl),
            new PropertyMetadata(null, PropertyChangedCallback));

        /// <summary>
        ///     Список точк(амплитуда, смещение)
        /// </summary>
        public List<(double, double)> Data { get; } = new List<(double, double)>();

        /// <summary>
        ///     Таблица полученных маркеров
        /// </summary>
        public List<LineAnnotation> Markers { get; } = new List<LineAnnotation>();

        /// <summary>
        /// Shared 256-step palette from dark green through yellow to dark red, used by the colour
        /// axis of every model built here.
        /// </summary>
        private static OxyPalette _palette = GetPalette(256, false);

        public VLFLocationControl()
        {
            InitializeComponent();

            this.plot.SetCustomController();

            this.SizeChanged += this.VLFLocationControl_SizeChanged;
        }

        /// <summary>
        /// Redraws only when the designer already holds a tree; any exception is swallowed so a
        /// resize never fails.
        /// </summary>
        private void VLFLocationControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (this.designer.Tree != null)
                {
                    this.designer.Redraw();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Line length in metres that sets the bottom axis range and, copied into Length, the
        /// marker bin width; default 500.
        /// </summary>
        public double LineLenght
        {
            get => (double)this.GetValue(LineLenghtProperty);

            set => this.SetValue(LineLenghtProperty, value);
        }

        /// <summary>
        /// Default 1.8; setting it triggers the same full rebuild as the other two properties.
        /// </summary>
        public double ShortFactor
        {
            get => (double)this.GetValue(ShortFactorProperty);

            set => this.SetValue(ShortFactorProperty, value);
        }

        /// <summary>
        ///      Дерево КЛ
        /// </summary>
        public LocationTree Tree
        {
            get => (LocationTree)this.GetValue(TreeProperty);

            set => this.SetValue(TreeProperty, value);
        }

        /// <summary>
        /// Shared change handler for all three properties, so any change rebuilds the whole plot
        /// model and clears the points.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is VLFLocationControl control)
            {
                control.PropertyChangedCallback();
            }
        }

        public PlotModel Model { get; private set; }

        public LinearColorAxis ColorAxis { get; private set; }

        private static OxyPalette GetPalette(int numberOfColors, bool Contrast)
        {
            if (Contrast)
            {
                return OxyPalette.Interpolate(numberOfColors, OxyColors.DarkBlue, OxyColors.Cyan, OxyColors.Yellow, OxyColors.Orange, OxyColors.Red);
            }
            else
            {
                return OxyPalette.Interpolate(numberOfColors, OxyColors.DarkGreen, OxyColors.YellowGreen, OxyColors.Yellow, OxyColors.Red, OxyColors.DarkRed);
            }
        }

        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps it, so Scale(4,
        /// 0, 10, 0, 15) gives 6 and a value of 12 gives 18, clamped to 15.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + (((value - min) / (max - min)) * (maxScale - minScale));
            // When min equals max the division yields NaN, so such values fall to minScale; this
            // keeps AppendData's grid indices valid when all points share one amplitude or offset.
            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                return minScale;
            }
            else if (result < minScale)
            {
                return minScale;
            }
            else if (result > maxScale)
            {
                return maxScale;
            }

            return result;
        }

        public ScatterSeries Scatter { get; private set; }

        /// <summary>
        ///     Очистить данные контрола
        /// </summary>
        public void Clear()
        {
            lock (this.Data)
            {
                this.Data.Clear();
            }

            // Appending an empty list runs the refresh path: markers lose their positions, points
            // are removed and a repaint is queued.
            this.AppendData(new List<(double, double)>());
        }

        /// <summary>
        ///     Добавить данные на контрол.
        /// </summary>
        /// <param name="data"></param>
        public void AppendData(List<(double, double)> data)
        {
            try
            {
                // Monitor locks are re-entrant, so with no series yet the second lock falls back
                // to Data and is simply taken twice; once a model exists, its SyncRoot is held as
                // well while the series points change.
                lock (this.Data)
                lock (this.Scatter?.PlotModel?.SyncRoot ?? this.Data)
                {
                    // New points go to the end, so the trim drops the oldest first: appending 6000
                    // points to an empty list leaves the last 5000.
                    this.Data.AddRange(data);

                    // Ограничиваем количество храняшихся данных на контроле
                    while (this.Data.Count > 5000)
                    {
                        this.Data.RemoveAt(0);
                    }

                    // Without a model the points stay buffered and no repaint is queued.
                    if (this.Scatter == null)
                        return;

                    if (this.Markers.Count > 0)
                    {
                        // Обновление локаций

                        // Очищаем старые
                        for (int i = 0; i < this.Markers.Count; i++)
                        {
                            // Every marker is reset first, so one not reassigned below keeps a NaN
                            // position and no label.
                            this.Markers[i].X = double.NaN;

                            this.Markers[i].Text = null;
                        }

                        // Устанавливаем новые
                        var range = (int)(this.Length * 0.1);

                        var position = 0;

                        // Offsets are binned by the nearest multiple of a tenth of Length, largest
                        // bin first; with Length 500 the width is 50 and offset 137 gives 2.74,
                        // rounded to 3, key 150.
                        foreach (var p in this.Data.GroupBy(i => ((int)Math.Round(i.Item2 / range)) * range).Select(i => new { Items = i.ToList() }).OrderByDescending(i => i.Items.Count))
                        {
                            // The marker sits at the bin's mean offset, not its key: offsets 130
                            // and 140, both keyed 150, put it at 135.
                            this.Markers[position].X = p.Items.Average(i => i.Item2);

                            // The label gives the bin's share of all buffered points to one
                            // decimal, so 120 of 5000 reads "135 m (2.4 %)".
                            this.Markers[position].Text = $"{Math.Round(this.Markers[position].X)} m ({Math.Round(((double)p.Items.Count / this.Data.Count) * 100.0, 1)} %)";

                            this.Markers[position].TextOrientation = AnnotationTextOrientation.AlongLine;

                            this.Markers[position].TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right;

                            this.Markers[position].TextColor = OxyColors.Red;

                            position++;

                            if (position >= this.Markers.Count)
                            {
                                break;
                            }
                        }
                    }

                    // Points are rebuilt from the whole buffer each call because every point's
                    // colour depends on all the others.
                    this.Scatter.Points.Clear();

                    if (this.Data.Count > 0)
                    {
                        // Получаем скалированные данные
                        var maxAmp = this.Data.Min(i => i.Item1);

                        // maxAmp holds the smallest amplitude and minAmp the largest (likewise
                        // depth), and Scale receives them in that order, so low maps to low.
                        var minAmp = this.Data.Max(i => i.Item1);

                        var maxDepth = this.Data.Min(i => i.Item2);

                        var minDepth = this.Data.Max(i => i.Item2);

                        // Density grid of 86 offset cells by 16 amplitude cells; Scale clamps
                        // indices to 0..85 and 0..15.
                        var scaled = new int[86, 16];

                        var max = 0;

                        foreach (var point in this.Data)
                        {
                            // нрмализуем значение
                            var nAmp = (int)Math.Round(Scale(point.Item1, maxAmp, minAmp, 0d, 15d));

                            // нормализуем глубину
                            var nDepth = (int)Math.Round(Scale(point.Item2, maxDepth, minDepth, 0d, 85));

                            scaled[nDepth, nAmp]++;

                            if (scaled[nDepth, nAmp] > max)
                            {
                                max = scaled[nDepth, nAmp];
                            }
                        }

                        this.ColorAxis.Maximum = max;

                        this.ColorAxis.Minimum = 0.0;

                        // A second pass repeats the cell computation because a cell's final count
                        // is only known after the first pass.
                        foreach (var point in this.Data)
                        {
                            // нрмализуем значение
                            var nAmp = (int)Math.Round(Scale(point.Item1, maxAmp, minAmp, 0d, 15d));

                            // нормализуем глубину
                            var nDepth = (int)Math.Round(Scale(point.Item2, maxDepth, minDepth, 0d, 85d));

                            // X is the offset and Y the amplitude, matching the bottom length axis
                            // and the left axis.
                            var ss = new ScatterPoint(point.Item2, point.Item1, double.NaN, double.NaN, null);

                            // The colour axis reads Value, so points in crowded cells are drawn
                            // nearer the red end.
                            ss.Value = scaled[nDepth, nAmp];

                            this.Scatter.Points.Add(ss);
                        }
                    }
                }

                // The repaint is posted to the control's dispatcher outside the locks, so
                // AppendData can be called off the UI thread.
                this.Dispatcher.BeginInvoke(new Action(() => this.plot.InvalidatePlot()));
            }
            catch
            {
                // ignored
            }
        }

        public void UpdateDesigler()
        {
            if (this.Tree == null)
            {
                return;
            }

            this.designer.Draw(this.Tree);
        }


        /// <summary>
        /// AppendData uses a tenth of this copy of LineLenght as the marker bin width.
        /// </summary>
        public double Length { get; set; }

        private void PropertyChangedCallback()
        {
            try
            {
                // Length follows LineLenght even while no tree is set; everything after needs a
                // tree.
                this.Length = this.LineLenght;

                if (this.Tree == null)
                {
                    return;
                }

                lock (this.Data)
                {
                    this.Data.Clear();
                }

                // Перерисовываем оборудование
                this.designer.Draw(this.Tree);

                // Перерисовываем точки

                var model = new PlotModel { Background = OxyColors.Transparent, PlotAreaBackground = OxyColors.White };

                // The axis extends 10 % past each end, so the default 500 gives -50 to 550.
                var lengthAxis = new LinearAxis
                {
                    Position = AxisPosition.Bottom,

                    MajorGridlineStyle = LineStyle.Solid,

                    MinorGridlineStyle = LineStyle.Solid,

                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211), // LightGray

                    TextColor = OxyColors.Red,

                    Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Meter,

                    TickStyle = TickStyle.Inside,

                    Minimum = -this.LineLenght * 0.1,

                    Maximum = this.LineLenght + (this.LineLenght * 0.1)
                };

                model.Axes.Add(lengthAxis);

                var pcAxis = new LinearAxis
                {
                    Position = AxisPosition.Left,

                    MajorGridlineStyle = LineStyle.Solid,

                    MinorGridlineStyle = LineStyle.Solid,

                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211), // LightGray

                    TextColor = OxyColors.Red,

                    Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PC,

                    TickStyle = TickStyle.Inside
                };

                model.Axes.Add(pcAxis);

                // HighColor and LowColor are the palette's ends, so values outside the range take
                // the end colours.
                this.ColorAxis = new LinearColorAxis { Position = AxisPosition.None, Palette = _palette };

                this.ColorAxis.HighColor = _palette.Colors[_palette.Colors.Count - 1];

                this.ColorAxis.LowColor = _palette.Colors[0];

                this.ColorAxis.IsAxisVisible = false;

                this.ColorAxis.TitleFontSize = 1.0;

                this.ColorAxis.TitleColor = OxyColors.Transparent;

                model.Axes.Add(this.ColorAxis);


                // Series

                this.Scatter = new ScatterSeries
                {
                    BinSize = 3,

                    MarkerSize = 3,

                    MarkerType = MarkerType.Diamond
                };

                model.Series.Add(this.Scatter);

                // секция для визуализации локаций
                this.Markers.Clear();

                // Each marker is added to both the list and the model, so AppendData moves what is
                // drawn by editing the list.
                for (var i = 0; i < 4; i++)
                {
                    var annotation = new LineAnnotation { Type = LineAnnotationType.Vertical, Color = OxyColors.Red, StrokeThickness = 1.0 };

                    this.Markers.Add(annotation);

                    model.Annotations.Add(annotation);
                }

                // The model reaches the plot last; an exception earlier in the rebuild is
                // swallowed and the plot keeps its previous model.
                this.plot.Model = this.Model = model;
            }
            catch
            {
                // ignored
            }
        }
    }
}
