/*
 * Draws a grid of counts over a 0–360 degree horizontal axis as an OxyPlot heat map inside a WPF
 * control, with a sine curve stretched over the same vertical range for reference. Both Refresh
 * overloads skip any call that comes within 175 ms of the last completed redraw. They build the
 * plot model on first use and, under DrawLock and then Model.SyncRoot, copy the nonzero cells into
 * Heatmap.Data and redraw the sine. They then await SyncRefresh on the dispatcher, which attaches
 * the model and invalidates it. ColorTools builds WPF colour gradients separately from the
 * heat-map palette.
 */
namespace PrpsDX
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Media;

    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;

    using PrpsDX.ViewModels;

    internal static class ColorTools
    {
        /// <summary>
        /// Blends each ARGB channel linearly: t = 0 gives color1 and t = 1 gives color2. The byte
        /// cast truncates, so alpha 0 and 255 at t = 0.5 gives 127.5, which becomes 127.
        /// </summary>
        public static Color Interpolate(Color color1, Color color2, double t)
        {
            double a = color1.A * (1.0 - t) + color2.A * t;
            double r = color1.R * (1.0 - t) + color2.R * t;
            double g = color1.G * (1.0 - t) + color2.G * t;
            double b = color1.B * (1.0 - t) + color2.B * t;
            return Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Spreads the given colours evenly across paletteSize entries, with the first and last
        /// entries equal to the first and last colours. For example, 5 entries from 3 colours gives
        /// positions 0, 0.5, 1, 1.5 and 2. Entry 1 is a half blend of colours 0 and 1.
        /// </summary>
        public static Color[] Interpolate(int paletteSize, params Color[] colors)
        {
            Color[] array = new Color[paletteSize];
            for (int i = 0; i < paletteSize; i++)
            {
                double position = i / (double)(paletteSize - 1) * (colors.Length - 1);
                int lower = (int)position;
                // At the last entry position equals colors.Length - 1, so lower + 1 would run past
                // the array. Upper is clamped to lower and t becomes 0.
                int upper = (lower + 1 < colors.Length) ? (lower + 1) : lower;
                array[i] = Interpolate(colors[lower], colors[upper], position - lower);
            }
            return array;
        }

        public static Color[] PRPD(int numberOfColors)
        {
            return Interpolate(numberOfColors, Colors.DarkGreen, Colors.YellowGreen, Colors.Yellow, Colors.Red, Colors.DarkRed);
        }

        public static Color[] PRPDDark(int numberOfColors)
        {
            return Interpolate(numberOfColors, Colors.YellowGreen, Colors.Yellow, Colors.Orange, Colors.Red, Colors.DarkRed);
        }

        public static Color[] PRPDTrans(int numberOfColors)
        {
            // Starts at fully transparent, so the lowest values in this gradient fade into the
            // background.
            return Interpolate(numberOfColors, Colors.Transparent,Colors.Green, Colors.Yellow, Colors.Red);
        }

        public static Color[] Jet(int numberOfColors)
        {
            return Interpolate(numberOfColors, Colors.DarkBlue, Colors.Cyan, Colors.Yellow, Colors.Orange, Colors.DarkRed);
        }
    }

    /// <summary>
    /// Interaction logic for OnlinePRPD.xaml
    /// </summary>
    public partial class OnlinePRPD : UserControl
    {
        /// <summary>
        /// Backing value for TransparentBG. CreatePlotModel also reads it when it sets the model's
        /// own backgrounds.
        /// </summary>
        bool _transparentBG = false;
        /// <summary>
        /// Shared by every instance and built once with the non-contrast green-to-dark-red
        /// gradient.
        /// </summary>
        private static OxyPalette _palette = GetPalette(256, false);
        /// <summary>
        /// Serialises the Refresh overloads so that only one at a time fills Heatmap.Data or
        /// creates the model.
        /// </summary>
        private object DrawLock { get; } = new object();
        /// <summary>
        /// Throttle clock. It is not running until the first Refresh finishes, so the first call
        /// always draws.
        /// </summary>
        private Stopwatch RedrawWatch { get; } = new Stopwatch();

        public OnlinePRPD()
        {
            this.InitializeComponent();

            OxyTools.SetCustomController(this.plot);
        }

        /// <summary>
        /// Passed to prpdBuffer.Get on each call of the buffer overload.
        /// </summary>
        public bool ForceZeroCenter { get; set; }

        /// <summary>
        /// Read only inside CreatePlotModel, so a value set after the first Refresh does not change
        /// the axis title.
        /// </summary>
        public string YAxisUnits { get; set; }

        public async void Refresh(PRPDBufferOnline prpdBuffer)
        {
            try
            {
                // A call inside the window is dropped, not queued, so the last frame in a burst
                // may not be shown until the next call.
                if (RedrawWatch.IsRunning && RedrawWatch.ElapsedMilliseconds < 175)
                    return;

                lock (this.DrawLock)
                {
                    if (Model == null)
                        CreatePlotModel();

                    // The requested dimensions and the returned MX and MY decide the heat-map
                    // size. A fresh array is allocated below, so cells that are not positive stay
                    // zero.
                    var data = prpdBuffer.Get(128, 96, ForceZeroCenter);

                    // This lock covers only the following if/else, which holds all writes to the
                    // series and the sine.
                    lock (this.Model.SyncRoot)
                    if (data != null)
                    {
                        this.Heatmap.Data = new double[data.MX, data.MY];
                        this.Heatmap.Y0 = data.Min;
                        this.Heatmap.Y1 = data.Max;

                        double ySum = 0;
                        int cnt = 0;

                        for (int x = 0; x < data.MX; x++)
                        {
                            for (int y = 0; y < data.MY; y++)
                            {
                                if (data.PRPD[x, y] > 0)
                                {
                                    // Maps row index y onto data.Min..data.Max. For example, row
                                    // 47 of 96 with a range of 0..10 gives 47/95*10, about 4.95.
                                    ySum += Scale(y, 0, data.MY - 1, data.Min, data.Max);
                                    cnt++;

                                    this.Heatmap.Data[x, y] = data.PRPD[x, y];
                                }
                            }
                        }

                        // With no positive cell the vertical range falls back to 0..1, so an empty
                        // frame still shows a full sine wave.
                        if (cnt > 0)
                            DrawSin(data.Min, data.Max, Model);
                        else
                        {
                            DrawSin(0, 1, Model);
                            this.Heatmap.Y0 = 0;
                            this.Heatmap.Y1 = 1;
                        }
                    }
                    else
                    {
                        DrawSin(0, 1, Model);
                        this.Heatmap.Y0 = 0;
                        this.Heatmap.Y1 = 1;
                    }
                }

                // SyncRefresh has to touch the WPF plot control, so it runs on the UI thread.
                // Awaiting it means the throttle clock restarts only after the UI has been
                // invalidated.
                await this.Dispatcher.BeginInvoke(SyncRefresh);

                RedrawWatch.Restart();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Same flow as the buffer overload, except the caller supplies the counts and the range.
        /// The existing array is reused when its size matches. A null array leads to the 0..1
        /// fallback.
        /// </summary>
        public async void Refresh(uint[,] data, double min, double max)
        {
            try
            {
                if (RedrawWatch.IsRunning && RedrawWatch.ElapsedMilliseconds < 175)
                    return;

                lock (this.DrawLock)
                {
                    var xDim = data?.GetLength(0) ?? 0;
                    var yDim = data?.GetLength(1) ?? 0;

                    if(Model == null)
                        CreatePlotModel();

                    lock (this.Model.SyncRoot)
                    if (data != null)
                    {
                        // Every cell is filled only from positive counts, so no cell is ever
                        // negative. Clearing the positive cells therefore empties the whole reused
                        // array.
                        if (Heatmap.Data == null || Heatmap.Data.GetLength(0) != xDim || Heatmap.Data.GetLength(1) != yDim)
                        {
                            this.Heatmap.Data = new double[xDim, yDim];
                        }
                        else
                        {
                            for (int x = 0; x < xDim; x++)
                            {
                                for (int y = 0; y < yDim; y++)
                                {
                                    if (this.Heatmap.Data[x, y] > 0)
                                    {
                                        this.Heatmap.Data[x, y] = 0;
                                    }
                                }
                            }
                        }

                        this.Heatmap.Y0 = min;
                        this.Heatmap.Y1 = max;

                        double ySum = 0;
                        int cnt = 0;
                        uint maxValue = 0;

                        for (int x = 0; x < xDim; x++)
                        {
                            for (int y = 0; y < yDim; y++)
                            {
                                if (data[x, y] > 0)
                                {
                                    ySum += Scale(y, 0, yDim - 1, min, max);
                                    cnt++;

                                    this.Heatmap.Data[x, y] = data[x, y];

                                    if (data[x, y] > maxValue)
                                    {
                                        maxValue = data[x, y];
                                    }
                                 }
                            }
                        }

                        if (cnt > 0)
                        {
                            // Ties the top of the palette to the largest count in this frame. If
                            // the largest count is 40, cells of 40 get the last palette colour.
                            this.ColorAxis.Maximum = maxValue;

                            DrawSin(min, max, Model);
                        }
                        else
                        {
                            DrawSin(0, 1, Model);
                            this.Heatmap.Y0 = 0;
                            this.Heatmap.Y1 = 1;
                        }
                    }
                    else
                    {
                        DrawSin(0, 1, Model);
                        this.Heatmap.Y0 = 0;
                        this.Heatmap.Y1 = 1;
                    }
                }

                await this.Dispatcher.BeginInvoke(SyncRefresh);

                RedrawWatch.Restart();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Hands the model to the plot control on the first call. Before any Refresh has created
        /// the model, Heatmap is null and the resulting exception is swallowed.
        /// </summary>
        public void SyncRefresh()
        {
            try
            {
                if (this.plot.Model == null)
                {
                    this.plot.Model = this.Model;
                }

                // Makes the series rebuild its image from the new Data values before the plot
                // redraws with updated data.
                this.Heatmap.Invalidate();
                this.plot.InvalidatePlot(true);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Contrast selects a blue-to-red gradient, otherwise green to dark red. Only the
        /// non-contrast branch is used, for _palette.
        /// </summary>
        private static OxyPalette GetPalette(int numberOfColors, bool Contrast)
        {
            if (Contrast)
            {
                return OxyPalette.Interpolate(numberOfColors,
                    OxyColors.DarkBlue,
                    OxyColors.Cyan,
                    OxyColors.Yellow,
                    OxyColors.Orange,
                    OxyColors.Red);
            }
            else
            {
                return OxyPalette.Interpolate(numberOfColors,
OxyColors.DarkGreen,
OxyColors.YellowGreen,
OxyColors.Yellow,
OxyColors.Red,
OxyColors.DarkRed);
            }
        }

        public PlotModel Model { get; private set; }
        public HeatMapSeries Heatmap { get; private set; }

        /// <summary>
        /// The setter changes only the WPF control's background. The model's backgrounds follow the
        /// value at creation time.
        /// </summary>
        public bool TransparentBG
        {
            get => this._transparentBG;
            set
            {
                if(this._transparentBG == value) return;

                this._transparentBG = value;

                if (value)
                {
                    this.plot.Background = Brushes.Transparent;
                }
                else
                {
                    this.plot.Background = Brushes.White;
                }
            }
        }

        public LinearColorAxis ColorAxis { get; private set; }

        /// <summary>
        /// Builds the colour axis, value axis, heat map, angle axis and an initial 0..1 sine. The
        /// result is assigned to Model only once all of these exist.
        /// </summary>
        private void CreatePlotModel()
        {
            var tmp = new PlotModel();

            if (this.TransparentBG)
            {
                tmp.Background = OxyColors.Transparent;
                tmp.PlotAreaBackground = OxyColors.White;
            }

            ColorAxis = new LinearColorAxis
            {
                Position = AxisPosition.None,
                Palette = _palette,
            };

            // Counts above Maximum are drawn in the top palette colour. Together with Minimum
            // 0.001 and a transparent LowColor, zero cells are drawn transparent.
            ColorAxis.HighColor = _palette.Colors[_palette.Colors.Count - 1];
            ColorAxis.LowColor = OxyColors.Transparent;
            ColorAxis.Minimum = 0.001;
            ColorAxis.IsAxisVisible = false;
            ColorAxis.TitleFontSize = 1;
            ColorAxis.TitleColor = OxyColors.Transparent;
            tmp.Axes.Add(ColorAxis);

            var yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                TextColor = OxyColors.Red,
                TickStyle = TickStyle.Inside
            };

            // With no units the title is hidden by making it transparent and zero-sized.
            if (string.IsNullOrEmpty(this.YAxisUnits))
            {
                yAxis.TitleColor = OxyColors.Transparent;
                yAxis.TitleClippingLength = 0;
                yAxis.TitleFontSize = 0;
            }
            else
            {
                yAxis.Title = YAxisUnits;
            }

            tmp.Axes.Add(yAxis);

            var angleAxis = new LinearAxis()
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                TextColor = OxyColors.Blue,
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,
                TickStyle = TickStyle.Inside,
                Minimum = 0,
                Maximum = 360,
                MajorStep = 45,
                MinorStep = 15,
                //https://docs.microsoft.com/en-us/dotnet/standard/base-types/how-to-define-and-use-custom-numeric-format-strings
                StringFormat = "#°"
            };



            // With Center coordinates, X0 and X1 are the centres of the first and last columns, so
            // column centres span 0..360 degrees. The 10x10 zero array is only a placeholder until
            // the first Refresh.
            this.Heatmap = new HeatMapSeries
            {
                Interpolate = false,
                CoordinateDefinition = HeatMapCoordinateDefinition.Center,
                Data = new double[10, 10],
                X0 = 0,
                X1 = 360,
                Y0 = 0,
                Y1 = 1,
            };
            tmp.Series.Add(Heatmap);

            tmp.Axes.Add(angleAxis);

            DrawSin(0, 1, tmp);

            tmp.Updated += this.Model_Updated;
            Model = tmp;
        }

        /// <summary>
        /// Runs after every model update, so any pan or zoom is checked right after it happens.
        /// </summary>
        private void Model_Updated(object sender, EventArgs e)
        {
            //HACK: Остановка панорамирования
            UpdatePlotParameters(this.Model);
        }

        //Этот метод сбрасывает пределы осей
        private void UpdatePlotParameters(PlotModel model)
        {
            // Reset drops the current pan or zoom, so the axis returns to its fixed 0..360 range.
            // For example, panning left to an actual minimum of -20 triggers it.
            try
            {
                //если minimum or maximum явно не заданы то будет обновляться их значение
                if (model != null && model.DefaultXAxis != null)
                {
                    if (model.DefaultXAxis.ActualMaximum > 360)
                        model.DefaultXAxis.Reset();

                    if (model.DefaultXAxis.ActualMinimum < 0)
                        model.DefaultXAxis.Reset();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Linear map from min..max onto minScale..maxScale, clamped to that range. When max equals
        /// min the result is NaN, so minScale is returned. For example, Scale(0, -1, 1, 0, 1) gives
        /// 0.5.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var tmp = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(tmp) || double.IsInfinity(tmp))
                return minScale;

            if (tmp < minScale)
                return minScale;

            if (tmp > maxScale)
                return maxScale;

            return tmp;
        }

        /// <summary>
        /// The Model parameter hides the property, so CreatePlotModel can draw on its model before
        /// assigning it.
        /// </summary>
        private static void DrawSin(double min, double max, PlotModel Model)
        {
            try
            {
                if (Model != null)
                {
                    var line = new LineSeries { StrokeThickness = 1, Color = OxyColors.DodgerBlue, Tag = "SIN" };

                    double x = 0;
                    double y = 0;

                    var points = new List<DataPoint>();

                    // Samples every 2 degrees from 0 to 360 inclusive, 181 points in all. Sine
                    // values in -1..1 are mapped onto min..max.
                    for (double i = 0; i <= 360; i += 2)
                    {
                        x = i;
                        y = Scale(Math.Sin(Math.PI / 180d * i), -1, 1, min, max);

                        points.Add(new DataPoint(x, y));
                    }

                    foreach (var p in points.OrderBy(i => i.X))
                    {
                        line.Points.Add(p);
                    }

                    //удаляем линию, если она уже была построена
                    var olds = Model.Series.OfType<LineSeries>().Where(s => s.Tag as string == "SIN").ToArray();

                    foreach (var old in olds)
                    {
                        Model.Series.Remove(old);
                    }

                    Model.Series.Add(line);
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
