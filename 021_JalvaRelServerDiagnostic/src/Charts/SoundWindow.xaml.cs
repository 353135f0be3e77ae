/*
 * Opens a window that plots an array of 16-bit samples as a line against time in seconds. Each
 * sample's time comes from its index and the sample rate. Its value is rescaled onto 0 to 100
 * through the clamping Scale helper. Pressing Escape closes the window.
 */
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Windows;
using System.Windows.Input;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;
    /// <summary>
    /// Логика взаимодействия для SoundWindow.xaml
    /// </summary>
    public partial class SoundWindow : Window
    {
        /// <summary>
        /// The model is built right away in the constructor; freq is used as samples per second
        /// when the time axis is computed.
        /// </summary>
        public SoundWindow(short[] samples, double freq)
        {
            InitializeComponent();
            plot.SetCustomController();
            this.plot.Model = this.GetPlotModel(samples, freq);
        }

        private PlotModel GetPlotModel(short[] samples, double freq)
        {
            try
            {
                var plotModel = new PlotModel();
                var vAxis = new OxyPlot.Axes.LinearAxis
                {
                    Position = OxyPlot.Axes.AxisPosition.Left,
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
                    TextColor = OxyColors.Red,
                    TickStyle = OxyPlot.Axes.TickStyle.Inside,
                    Title = Properties.Resources.I3Unit_dBuV,
                };
                plotModel.Axes.Add(vAxis);

                var hAxis = new OxyPlot.Axes.LinearAxis
                {
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
                    Position = OxyPlot.Axes.AxisPosition.Bottom,
                    TextColor = OxyColors.Blue,
                    TickStyle = OxyPlot.Axes.TickStyle.Inside,
                    Title = $"{Properties.Resources.Time}, {Properties.Resources.Second}"
                };
                plotModel.Axes.Add(hAxis);

                // Int16.MaxValue is the top of the input range, so only the largest positive
                // sample reaches 100.
                double maxVal = Int16.MaxValue;
                var serie1 = new LineSeries()
                {
                    Decimator = OxyPlot.Decimator.Decimate,
                };

                // Sample i is placed at i / freq seconds, e.g. at 8000 samples per second sample
                // 4000 lands at 0.5 s.
                double period = 1.0 / freq;
                for (int i = 0; i < samples.Length; i++)
                {
                    // Values from 100 to 32767 map linearly onto 0 to 100, e.g. 16434 gives about
                    // 50.0, and anything below 100, including every negative sample, is clamped to
                    // 0.
                    serie1.Points.Add(new DataPoint(i * period, SoundWindow.Scale(samples[i], 100, maxVal, 0, 100)));
                }
                plotModel.Series.Add(serie1);
                return plotModel;
            }
            catch
            {
                // On any exception the window shows an empty plot instead of failing to open.
                return null;
            }
        }


        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Maps value from min..max onto minScale..maxScale linearly and clamps the result into
        /// that range, which assumes minScale is not above maxScale.
        /// </summary>
        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double r = minScale + (value - min) / (max - min) * (maxScale - minScale);
            // Equal min and max make the division produce NaN or infinity, and that case falls
            // back to minScale.
            if (double.IsNaN(r) || double.IsInfinity(r))
            {
                return minScale;
            }
            else
            {
                if (r < minScale)
                {
                    return minScale;
                }
                if (r > maxScale)
                {
                    return maxScale;
                }
                return r;
            }
        }
    }
}
