using System.Collections.Generic;
using System.Linq;
using System.Windows;
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Amplitude spectrum of a stretch of acoustic samples (times in seconds): the FFT of
    /// FFT50100Control.Forward over the largest power of two of samples, up to half the sampling
    /// rate that the sample times give.
    /// </summary>
    public partial class SpectrumWindow : Window
    {
        public SpectrumWindow(IList<IAcousticPoint> points)
        {
            InitializeComponent();
            plot.Model = CreateModel(points);
        }

        internal static PlotModel CreateModel(IList<IAcousticPoint> points)
        {
            var model = new PlotModel();
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = Tools.Properties.Resources.Hz });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = Tools.Properties.Resources.Amplitude });
            var spectrum = FFT50100Control.Forward(points);
            var duration = points.Last().Time - points.First().Time;
            if (spectrum.Length < 2 || duration <= 0)
                return model;
            var step = (points.Count - 1) / duration / spectrum.Length;
            var series = new LineSeries();
            for (int i = 1; i < spectrum.Length / 2; i++)
                series.Points.Add(new DataPoint(i * step, spectrum[i].Magnitude * 2 / spectrum.Length));
            model.Series.Add(series);
            return model;
        }
    }
}
