/*
 * Turns a channel's PD matrix into a step chart of pulse counts per amplitude row, building the
 * plot model on a worker thread and assigning it to the view; a missing model or matrix clears the
 * plot.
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
    /// Amplitude levels of an acoustic channel: the matrix counts summed over phase for each of
    /// its My amplitude rows, at the row centres between MinAmp and MaxAmp.
    /// </summary>
    public partial class ACLevelsControl : UserControl, IGroupControl
    {
        public ACLevelsControl()
        {
            InitializeComponent();
        }

        public async Task BindModel(GroupControlModel model)
        {
            var matrix = model?.Matrix;
            plot.Model = matrix == null ? null : await Task.Run(() => CreateModel(matrix));
        }

        internal static double[] Levels(IPdMatrix matrix)
        {
            // Items whose row lies outside 0..My-1 are skipped, and items sharing a row add up.
            var levels = new double[matrix.My];
            foreach (var item in matrix.Items)
                if (item.Y >= 0 && item.Y < levels.Length)
                    levels[item.Y] += item.Count;
            return levels;
        }

        private static PlotModel CreateModel(IPdMatrix matrix)
        {
            var model = new PlotModel();
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = Tools.Properties.Resources.Amplitude });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = Tools.Properties.Resources.Count, Minimum = 0 });
            var series = new StairStepSeries();
            var levels = Levels(matrix);
            // Each row spans step amplitude units and is plotted at its centre: MinAmp 0, MaxAmp
            // 100 and My 50 give step 2, with row 0 at 1 and row 49 at 99.
            var step = (matrix.MaxAmp - matrix.MinAmp) / levels.Length;
            for (int y = 0; y < levels.Length; y++)
                series.Points.Add(new DataPoint(matrix.MinAmp + (y + 0.5) * step, levels[y]));
            model.Series.Add(series);
            return model;
        }
    }
}
