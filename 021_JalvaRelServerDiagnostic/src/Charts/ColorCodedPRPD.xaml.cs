/*
 * Draws a PdMatrix as an OxyPlot scatter chart with a sine reference line. Setting ItemsSource
 * starts a background task running ProcessAsync. That task builds a PlotModel under a lock in
 * CreateDataModel, then hands it to the dispatcher, which assigns it to plot.Model. Every distinct
 * nonzero cell value gets one scatter series: columns map to phase 0–360° and rows to the Min–Max
 * amplitude range. Exceptions in both the background and the dispatcher stage are swallowed, so a
 * failed build leaves the previously shown model in place.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using JalvaRel.Server.Diagnostic.Tools.Properties;
    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;

    /// <summary>
    /// Interaction logic for ColorCodedPRPD.xaml.
    /// </summary>
    public partial class ColorCodedPRPD : UserControl
    {
        /// <summary>
        /// Serializes CreateDataModel calls when several tasks overlap after quick ItemsSource
        /// changes. The resulting models still reach plot.Model in the order the builds finish.
        /// </summary>
        private readonly object _lock = new object();
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(PdMatrix), typeof(ColorCodedPRPD), new FrameworkPropertyMetadata(null, ItemsSourceChanged));

        public ColorCodedPRPD()
        {
            InitializeComponent();

            plot.SetCustomController();
        }

        public PdMatrix ItemsSource
        {
            get { return (PdMatrix)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as ColorCodedPRPD;
            control?.ItemsSourceChanged();
        }

        internal void ItemsSourceChanged()
        {
            if (ItemsSource == null)
            {
                return;
            }

            // ItemsSource is read here on the UI thread and passed in as state, because a
            // DependencyProperty cannot be read from the worker thread. This also fixes the matrix
            // the task works on, even if the property changes later.
            System.Threading.Tasks.Task.Factory.StartNew(ProcessAsync, ItemsSource);
        }

        public void ProcessAsync(object state)
        {
            var matrix = state as PdMatrix;

            if (matrix == null)
            {
                return;
            }

            try
            {
                PlotModel model = CreateDataModel(matrix);

                // plot is a UI element, so the new model must be assigned on the dispatcher
                // thread.
                this.Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
                {
                    try
                    {
                        plot.Model = m;
                    }
                    catch
                    {
                    }
                }), model);
            }
            catch
            {
            }
        }

        public PlotModel CreateDataModel(PdMatrix pulses)
        {
            lock (_lock)
            {
                var model = new PlotModel();

                model.PlotAreaBackground = OxyColors.WhiteSmoke;
                model.Background = OxyColors.White;

                LinearAxis linearY = new LinearAxis();
                linearY.MajorGridlineStyle = LineStyle.Solid;
                linearY.MinorGridlineStyle = LineStyle.Solid;
                linearY.MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211);
                linearY.TextColor = OxyColors.Red;
                linearY.Title = Tools.Properties.Resources.Amplitude;
                // Title is set but drawn at size 1 in a transparent colour, so it is invisible and
                // takes almost no space.
                linearY.TitleFontSize = 1;
                linearY.TitleColor = OxyColors.Transparent;
                linearY.TickStyle = TickStyle.Inside;
                model.Axes.Add(linearY);

                LinearAxis linearX = new LinearAxis();
                linearX.MajorGridlineStyle = LineStyle.Solid;
                linearX.MinorGridlineStyle = LineStyle.Solid;
                linearX.MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211);
                linearX.Position = AxisPosition.Bottom;
                linearX.AxisTitleDistance = 0;
                linearX.TextColor = OxyColors.Blue;
                linearX.Title = Tools.Properties.Resources.Phase;
                linearX.TitleFontSize = 1;
                linearX.TitleColor = OxyColors.Transparent;
                linearX.TickStyle = TickStyle.Inside;
                linearX.Minimum = 0;
                linearX.Maximum = 360;
                linearX.MajorStep = 45;
                linearX.MinorStep = 15;
                linearX.StringFormat = "#°";
                model.Axes.Add(linearX);

                Dictionary<int, ScatterSeries> series = new Dictionary<int, ScatterSeries>();

                int count = 0;

                var min = double.MaxValue;
                var max = double.MinValue;

                // Matrix must be at least 256 by 256. A smaller one throws
                // IndexOutOfRangeException, which ProcessAsync swallows, so the plot is not
                // updated. Index m is the phase bin and n is the amplitude bin.
                for (int m = 0; m < 256; m++)
                {
                    for (int n = 0; n < 256; n++)
                    {
                        if (pulses.Matrix[m, n] == 0)
                        {
                            continue;
                        }

                        ScatterSeries seria = null;

                        // Series are keyed by cell value, so every cell with the same value lands
                        // in one series and one legend colour.
                        if (!series.TryGetValue(pulses.Matrix[m, n], out seria))
                        {
                            MarkerType type = MarkerType.Diamond;
                            OxyColor color = OxyColors.Gray;

                            // A value with an entry in Colors becomes a filled diamond in that
                            // colour. Any other value becomes a gray cross. Crosses have no fill
                            // area, so their stroke is set as well.
                            if (pulses.Colors.ContainsKey(pulses.Matrix[m, n]))
                            {
                                color = pulses.Colors[pulses.Matrix[m, n]];
                            }
                            else
                            {
                                type = MarkerType.Cross;
                            }

                            seria = new ScatterSeries { MarkerType = type, MarkerSize = 3.0, BinSize = 4, MarkerFill = color };

                            if (type == MarkerType.Cross)
                            {
                                seria.MarkerStroke = color;
                            }

                            series.Add(pulses.Matrix[m, n], seria);

                            model.Series.Add(seria);

                            count++;
                        }

                        // Worked example: n = 0 gives pulses.Min, n = 255 gives pulses.Max, and
                        // column m = 128 gives 128/255·360 ≈ 180.7°.
                        var y = Scale(n, 0, 255, pulses.Min, pulses.Max);

                        seria.Points.Add(new ScatterPoint(Scale(m, 0, 255, 0, 360), y));

                        // Tracks the amplitude range actually plotted, which sizes the sine line
                        // below.
                        min = Math.Min(min, y);
                        max = Math.Max(max, y);
                    }
                }

                var l = new LineSeries { StrokeThickness = 1.0, Color = OxyColors.DodgerBlue };

                // With CommonScale set, the sine line uses the matrix's ActualMin/ActualMax
                // instead of the plotted range. This keeps it comparable across charts.
                if (Settings.Default.CommonScale)
                {
                    min = pulses.ActualMin;
                    max = pulses.ActualMax;
                }

                // Adds 361 points, one per whole degree including 360. sin is mapped from −1..1
                // onto min..max: 0° gives (min+max)/2, 90° gives max and 270° gives min.
                for (int m = 0; m <= 360; m++)
                {
                    var y = Scale(Math.Sin(DegreeToRadian(m)), -1, 1, min, max);

                    l.Points.Add(new DataPoint(m, y));
                }

                model.Series.Add(l);

                return model;
            }
        }

        private double DegreeToRadian(double angle)
        {
            return (Math.PI * angle) / 180.0;
        }

        /// <summary>
        /// Linear map from min..max onto minScale..maxScale with no clamping. Callers here always
        /// pass distinct min and max values.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            return minScale + ((value - min) / (max - min) * (maxScale - minScale));
        }
    }
}
