/*
 * Shows a channel's flight-time map as a heat map whose plot model is built on a worker thread; a
 * missing model, matrix or map clears the plot.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// The flight-time map of an acoustic channel (FlyTimeMatrix of its matrix): pulse counts by
    /// time since the previous pulse (ns) and amplitude, as a heat map.
    /// </summary>
    public partial class FlyMapControl : UserControl, IGroupControl
    {
        public FlyMapControl()
        {
            InitializeComponent();
        }

        public async Task BindModel(GroupControlModel model)
        {
            var map = model?.Matrix?.FlyMap;
            plot.Model = map == null ? null : await Task.Run(() => CreateModel(map));
        }

        internal static PlotModel CreateModel(FlyTimeMatrix map)
        {
            // The counts are copied into a fresh Size by Size array that the series owns, with the
            // first index across and the second up.
            var data = new double[FlyTimeMatrix.Size, FlyTimeMatrix.Size];
            for (int x = 0; x < FlyTimeMatrix.Size; x++)
                for (int y = 0; y < FlyTimeMatrix.Size; y++)
                    data[x, y] = map.Matrix[x, y];
            var model = new PlotModel();
            // Minimum 0.5 with a white LowColor draws cells below 0.5, such as empty ones, in
            // white and any higher count in colour.
            model.Axes.Add(new LinearColorAxis { Position = AxisPosition.Right, Palette = OxyPalettes.Jet(200), LowColor = OxyColors.White, Minimum = 0.5 });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = Tools.Properties.Resources.FlyMap });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = Tools.Properties.Resources.Amplitude });
            // Cells are spread evenly from MinX to MaxX across and from MinY to MaxY up.
            model.Series.Add(new HeatMapSeries { X0 = map.MinX, X1 = map.MaxX, Y0 = map.MinY, Y1 = map.MaxY, Data = data, Interpolate = false });
            return model;
        }
    }
}
