using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Jalvarel.Expert.Kernel.Tools.Standard
{
    /// <summary>
    /// Draws a channel's frequency table (pulse counts by phase and frequency) as a heat map:
    /// phase 0..360 across, frequency Min..Max MHz up, empty cells left blank.
    /// </summary>
    public class FrequencyTableRenderer
    {
        public PlotModel Model { get; private set; }

        /// <summary>
        /// Starts an empty model with the phase, frequency and count axes.
        /// </summary>
        public void Init()
        {
            Model = new PlotModel();
            Model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "Phase", Minimum = 0, Maximum = 360 });
            Model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "MHz" });
            Model.Axes.Add(new LinearColorAxis { Position = AxisPosition.Right, Palette = OxyPalettes.Jet(256), LowColor = OxyColors.Undefined, Minimum = double.Epsilon });
        }

        public void Draw(FrequencyTable table)
        {
            Model.Series.Clear();
            Model.Series.Add(new HeatMapSeries { X0 = 0, X1 = 360, Y0 = table.Min, Y1 = table.Max, Data = table.Table, Interpolate = false });
            Model.InvalidatePlot(true);
        }
    }
}
