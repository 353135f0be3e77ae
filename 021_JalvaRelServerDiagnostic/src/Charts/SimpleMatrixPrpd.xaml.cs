/*
 * Draws a phase-resolved heat map of a SimplePDMatrix, with a sine reference curve behind it, and
 * passes the same matrix to PDProcessor50100 on a background task. Setting ItemsSource fires the
 * change callback, which builds the plot model on the calling thread and then queues Calculate
 * with that matrix as task state. Calculate converts the cells to unsigned counts, processes them,
 * and posts the result back to the UI thread for the pd50100 child control. Exceptions in these
 * steps are swallowed, so a bad matrix leaves the plot or the pd50100 view without an update.
 */
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;
    /// <summary>
    /// Interaction logic for SimpleMatrixPrpd.xaml
    /// </summary>
    public partial class SimpleMatrixPrpd : UserControl
    {
        /// <summary>
        /// Registered with a null default, so every assignment, including null, goes through the
        /// change callback that rebuilds the plot.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
               DependencyProperty.Register("ItemsSource", typeof(SimplePDMatrix), typeof(SimpleMatrixPrpd), new PropertyMetadata(null, ItemsSourcePropertyChangedCallback));
        /// <summary>
        /// A single 256-colour palette is created per control and reused by every color axis this
        /// instance builds.
        /// </summary>
        private OxyPalette _palette = Charts.PRPDControl.GetPalette(256);

        /// <summary>
        /// Read only while a model is being built, so changing Units takes effect at the next
        /// ItemsSource change.
        /// </summary>
        public string Units { get; set; } = "dBm";

        public SimpleMatrixPrpd()
        {
            InitializeComponent();
            plot.SetCustomController();
        }

        public SimplePDMatrix ItemsSource
        {
            get { return (SimplePDMatrix)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        static void ItemsSourcePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The static callback only forwards to the instance method, ignoring objects of any
            // other type.
            if (d is SimpleMatrixPrpd st)
            {
                st.ItemsSourcePropertyChangedCallback();
            }
        }

        private void ItemsSourcePropertyChangedCallback()
        {
            try
            {
                // A null source clears the plot and starts no background calculation.
                if (this.ItemsSource == null)
                {
                    this.plot.Model = null;
                    return;
                }

                this.plot.Model = this.GetPlotModel(this.ItemsSource);
                // The matrix is passed as task state, so Calculate works on the matrix that was
                // current when the model was built.
                Task.Factory.StartNew(this.Calculate, this.ItemsSource);
            }
            catch
            {
            }
        }
        private void Calculate(object state)
        {
            try
            {
                if (state is SimplePDMatrix matrix)
                {
                    uint[,] data = new uint[matrix.Mx, matrix.My];
                    for (int i = 0; i < matrix.Mx; i++)
                    {
                        for (int j = 0; j < matrix.My; j++)
                        {
                            // Cells strictly between 0 and 1 are raised to 1 so a fractional count
                            // is not truncated to an empty cell; other values are truncated by the
                            // cast, e.g. 2.7 becomes 2.
                            data[i, j] = matrix.Matrix[i, j] > 0 && matrix.Matrix[i, j] < 1 ? 1 : (uint)matrix.Matrix[i, j];
                        }
                    }
                    var result = PDProcessor50100.ProcessMatrix(data, 50, 3.0 / 10.0);
                    // Calculate runs on a thread-pool thread, so the result is marshalled through
                    // the Dispatcher before it is given to the pd50100 UI element.
                    this.Dispatcher.BeginInvoke((Action<PDProcessor50100.Result>)(r =>
                    {
                        this.pd50100.ItemsSource = r;
                    }), result);
                }
            }
            catch
            {
            }

        }
        private PlotModel GetPlotModel(SimplePDMatrix matrix)
        {
            int xMax = matrix.Mx;
            int yMax = matrix.My;

            var plotModel = new PlotModel { PlotAreaBackground = OxyColors.WhiteSmoke, Background = OxyColors.White };
            // The hidden color axis has a minimum of 0.01 with a transparent LowColor, so cells
            // stored as 0 show the plot background instead of a palette colour.
            var s1 = new OxyPlot.Axes.LinearColorAxis
            {
                HighColor = OxyColors.DarkRed,
                Palette = _palette,
                Position = OxyPlot.Axes.AxisPosition.None,
                LowColor = OxyColors.Transparent,
                Minimum = 0.01,
                IsAxisVisible = false,
                Title = Properties.Resources.Count,
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent
            };
            plotModel.Axes.Add(s1);

            var s3 = new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
                TextColor = OxyColors.Red,
                Title = $"{Properties.Resources.Amplitude}, {Units}",
                TickStyle = OxyPlot.Axes.TickStyle.Inside
            };
            plotModel.Axes.Add(s3);
            var s5 = new OxyPlot.Axes.LinearAxis
            {
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                AxisTitleDistance = 0,
                TextColor = OxyColors.Blue,
                Title = Properties.Resources.Phase,
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,
                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                Minimum = 0,
                Maximum = 360,
                MajorStep = 45,
                MinorStep = 15,
                StringFormat = "#°"
            };
            plotModel.Axes.Add(s5);

            // Doubled braces survive string interpolation as OxyPlot tracker placeholders, while
            // Units and the resource text are embedded once, when the model is built.
            var hmsOrdered = new OxyPlot.Series.HeatMapSeries
            {
                TrackerFormatString = $"{{1}}: {{2:0}}°\n{{3}}: {{4:0.0000}}{Units}\n{Properties.Resources.Count}: {{6:0.000}}",
                Interpolate = false,
                CoordinateDefinition = HeatMapCoordinateDefinition.Center,
                Data = new double[xMax, yMax],
                X0 = 0,
                X1 = 360,
                Y0 = matrix.Min,
                Y1 = matrix.Max
            };

            // Zero and negative cells are written as 0, which the color axis then renders as
            // transparent.
            for (int i = 0; i < xMax; i++)
            {
                for (int j = 0; j < yMax; j++)
                {
                    if (matrix.Matrix[i, j] > 0)
                    {
                        hmsOrdered.Data[i, j] = matrix.Matrix[i, j];
                    }
                    else
                    {
                        hmsOrdered.Data[i, j] = 0;
                    }
                }
            }

            // The sine is drawn 5% beyond the matrix range on each side, e.g. Min -80 and Max -20
            // give t = 3 and a curve spanning -83 to -17.
            var t = Math.Abs(matrix.Max - matrix.Min) * 0.05;
            this.DrawSin(plotModel, matrix.Min - t, matrix.Max + t);

            plotModel.Series.Add(hmsOrdered);
            return plotModel;

        }

        /// <summary>
        /// Any earlier series tagged "SIN" is removed before the new one is added, so calling this
        /// repeatedly on one model leaves a single sine curve.
        /// </summary>
        public void DrawSin(PlotModel model, double min, double max)
        {
            try
            {
                var lineSerie = new LineSeries { StrokeThickness = 1, Color = OxyColors.DodgerBlue, Tag = "SIN" };
                lineSerie.TrackerFormatString = $"{{1}}: {{2:0}}°\n{{3}}, {Units}: {{4:0.00}}";
                double x = 0, y = 0;
                List<DataPoint> points = new List<DataPoint>();
                // Steps of 2 degrees from 0 to 360 inclusive give 181 points; the constant
                // converts degrees to radians, and SimplePDMatrix.Scale receives -1..1 as the
                // source range and min..max as the target range.
                for (double i = 0; i <= 360; i = i + 2)
                {
                    x = i;
                    y = SimplePDMatrix.Scale(Math.Sin(0.017453292519943295 * i), -1, 1, min, max);
                    points.Add(new DataPoint(x, y));
                }
                foreach (var p in points.OrderBy(i => i.X))
                {
                    lineSerie.Points.Add(p);
                }

                // ToArray copies the matches first because the Series collection cannot be changed
                // while it is being enumerated.
                foreach (var s in model.Series.OfType<LineSeries>().Where(s => s.Tag as string == "SIN").ToArray()) model.Series.Remove(s);
                model.Series.Add(lineSerie);
            }
            catch
            {

            }
        }
    }
}
