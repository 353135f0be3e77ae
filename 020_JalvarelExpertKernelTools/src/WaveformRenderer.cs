/*
 * Builds an OxyPlot model that draws one waveform as a line, with the sample index times a step on
 * the x axis. The constructor creates the model, its styled axes and a single line series once.
 * Each Render call then refills that series from a double or float array and can trigger a redraw.
 * Callers bind to Model and call Render again whenever new data arrives.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Jalvarel.Expert.Kernel.Tools
{
    public class WaveformRenderer
    {
        public double MsThreshold { get; set; } = 5;

        public WaveformRenderer(string xAxisUnit, string yAxisUnit)
        {
            XAxisUnit = xAxisUnit;
            YAxisUnit = yAxisUnit;
            PlotModel model = new PlotModel()
            {
                PlotAreaBackground = PRPDRendererColorSettings.Default.PlotAreaBackground,
                Background = PRPDRendererColorSettings.Default.Background
            };


            // This color axis is hidden. Values below its 0.01 minimum are drawn transparent and
            // values above its maximum are drawn dark red.
            var colorAxis =
                new LinearColorAxis
                {
                    Position = AxisPosition.None,
                    Palette = OxyPalettes.Jet(256),
                    HighColor = OxyColors.DarkRed,
                    LowColor = OxyColors.Transparent,
                    Minimum = 0.01,
                    IsAxisVisible = false,
                    TitleFontSize = 1,
                    TitleColor = OxyColors.Transparent,
                };
            model.Axes.Add(colorAxis);

            LinearAxis xAxis = new LinearAxis() { MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                TextColor = PRPDRendererColorSettings.Default.XAxisTextColor,
                TitleColor = PRPDRendererColorSettings.Default.XAxisTextColor,
                TickStyle = TickStyle.Inside,
                Title = XAxisUnit };
            model.Axes.Add(xAxis);

            LinearAxis yAxis = new LinearAxis() { Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                TextColor = PRPDRendererColorSettings.Default.YAxisTextColor,
                TitleColor = PRPDRendererColorSettings.Default.YAxisTextColor,
                Title = YAxisUnit };
            model.Axes.Add(yAxis);

            // The series is kept in Line so Render can replace its points without rebuilding the
            // model.
            Line = new LineSeries() { Color = PRPDRendererColorSettings.Default.SinLine };
            model.Series.Add(Line);

            Model = model;
        }

        public string XAxisUnit { get; }

        public string YAxisUnit { get; }

        public PlotModel Model { get; }

        public LineSeries Line { get; }

        private static double ScaleValue(int value, double min, double max, double minScale, double maxScale)
        {
            // This maps value linearly from [min, max] onto [minScale, maxScale]. For example, 5
            // in [0, 10] onto [0, 100] gives 50. When max equals min, the division yields NaN or
            // infinity, so the result falls back to minScale.
            var scaled = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(scaled) || double.IsInfinity(scaled))
            {
                return minScale;
            }

            // Out-of-range results are clamped: 15 in [0, 10] would give 150, which is returned as
            // 100.
            if (scaled < minScale)
            {
                return minScale;
            }

            if (scaled > maxScale)
            {
                return maxScale;
            }

            return scaled;
        }

        /// <summary>
        /// A null array leaves the previous points in place, while an empty array clears the line.
        /// Point i is placed at x = i * dx, so dx 0.5 gives 0, 0.5, 1.0 and so on. Passing
        /// invalidate false skips the redraw so the caller can trigger it later.
        /// </summary>
        public void Render(double[] data, bool invalidate, double dx)
        {
            if (data == null) return;

            Line.Points.Clear();
            for (int i = 0; i < data.Length; i++)
            {
                Line.Points.Add(new OxyPlot.DataPoint(i * dx, data[i]));
            }
            if (invalidate)
            {
                Model.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// This float overload works the same way; each float is widened to double for the data
        /// point.
        /// </summary>
        public void Render(float[] data, bool invalidate, double dx)
        {
            if (data == null) return;

            Line.Points.Clear();
            for (int i = 0; i < data.Length; i++)
            {
                Line.Points.Add(new OxyPlot.DataPoint(i * dx, data[i]));
            }
            if (invalidate)
            {
                Model.InvalidatePlot(true);
            }
        }
    }
}
