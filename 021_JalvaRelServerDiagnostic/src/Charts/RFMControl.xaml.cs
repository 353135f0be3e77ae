using System;
using System.Linq;
using System.Windows.Controls;
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// A reflectogram: each recorded pulse (package) of an RFMPointData as a line of its points (time in ns, volts),
    /// titled by its phase. IsBusy shows that the data is still being read.
    /// </summary>
    public partial class RFMControl : UserControl
    {
        public RFMControl()
        {
            InitializeComponent();
        }

        public bool IsBusy
        {
            get { return indicator.IsBusy; }
            set { indicator.IsBusy = value; }
        }

        /// <summary>
        /// Shows the data; callable from any thread (the view is updated on this control's).
        /// </summary>
        public void UpdateAsync(RFMPointData data)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                plot.Model = CreateModel(data);
                IsBusy = false;
            }));
        }

        private static PlotModel CreateModel(RFMPointData data)
        {
            var model = new PlotModel { Title = Tools.Properties.Resources.Reflectogram };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = Tools.Properties.Resources.Ns });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = Tools.Properties.Resources.Volts });
            foreach (var package in data?.Packages ?? Enumerable.Empty<RfmPackage>())
            {
                var series = new LineSeries { Title = string.Format("{0:0.#}°", package.Phase) };
                series.Points.AddRange((package.Points ?? new RfmPoint[0]).Select(p => new DataPoint(p.X, p.Y)));
                model.Series.Add(series);
            }
            return model;
        }
    }
}
