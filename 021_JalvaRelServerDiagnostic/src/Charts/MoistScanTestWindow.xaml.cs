/*
 * Shows a live plot of a moist scanner fed by TDR traces from an online TDR view model. The window
 * creates the view model, which subscribes to the parent's BeforeTdrAdd event. Each incoming trace
 * goes through MoistScanner.Add, and the result is posted to the parent's dispatcher, where the
 * plot is rebuilt from the scanner's Long and Short buffers. Closing the window disposes the view
 * model, which unsubscribes from the parent.
 */
using static JalvaRel.Data.Processing.LocationUnit3D;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = OxyPlot.OxyColor;
using OxyPlot.Series;
using JalvaRel.Data;
using JalvaRel.Data.Processing;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for MoistScanTestWindow.xaml
    /// </summary>
    public partial class MoistScanTestWindow : Window
    {
        internal MoistScanTestWindowViewModel ViewModel { get; }

        public MoistScanTestWindow(OnlineTDRWindowViewModel trdViewModel)
        {
            InitializeComponent();
            OxyExtensions.SetCustomController(this.plot);
            DataContext = ViewModel = new MoistScanTestWindowViewModel(trdViewModel);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Disposing unsubscribes the view model from the parent, which would otherwise keep
            // calling it after the window has closed.
            ViewModel.Dispose();
        }
    }

    class MoistScanTestWindowViewModel : BaseViewModel, IDisposable
    {
        public OnlineTDRWindowViewModel Parent { get; }
        public MoistScanner Scanner { get; } = new MoistScanner(500, 30);

        public MoistScanTestWindowViewModel(OnlineTDRWindowViewModel trdViewModel)
        {
            Parent = trdViewModel;
            Parent.BeforeTdrAdd += Parent_BeforeTdrAdd;
            Model = new PlotModel();
        }

        public PlotModel Model { get; }

        /// <summary>
        /// Runs for each trace the parent is about to add; any exception from Add or the post is
        /// dropped, so that trace just produces no redraw.
        /// </summary>
        private void Parent_BeforeTdrAdd(object sender, double[] e)
        {
            try
            {
                var res = Scanner.Add(e);
                // Changes to the PlotModel are posted to the parent's dispatcher thread rather
                // than made in this handler.
                Parent.Dispatcher.BeginInvoke(new Action<MoistScannerResult>(SyncResult), res);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the plot from scratch each time: series and annotations are cleared, then
        /// Long.Back() is drawn gray and Short.Back() blue, with the sample index as x.
        /// </summary>
        private void SyncResult(MoistScannerResult result)
        {
            try
            {
                Model.Series.Clear();
                Model.Annotations.Clear();

                var lng = Scanner.Long.Back();
                var shrt = Scanner.Short.Back();

                var short_series = new LineSeries()
                {
                    Decimator = Decimator.Decimate,
                    Color = OxyColors.Gray
                };
                for (int i = 0; i < lng.Length; i++)
                {
                    short_series.Points.Add(new DataPoint(i, lng[i]));
                }
                Model.Series.Add(short_series);

                var lng_series = new LineSeries()
                {
                    Decimator = Decimator.Decimate,
                    Color = OxyColors.Blue
                };
                for (int i = 0; i < shrt.Length; i++)
                {
                    lng_series.Points.Add(new DataPoint(i, shrt[i]));
                }
                Model.Series.Add(lng_series);

                // A translucent red band marks the x range RangeFrom..RangeTo below the lines,
                // labelled with the positive and negative energy to one decimal place.
                if (result.IsDifferent)
                {
                    var indicator = new RectangleAnnotation()
                    {
                        MinimumX = result.RangeFrom, MaximumX = result.RangeTo,
                        Layer = AnnotationLayer.BelowSeries,
                        Fill = OxyColor.FromAColor(64, OxyColors.Red),
                        Text = $"{result.PositiveEnergy:0.0}%/{result.NegativeEnergy:0.0}% (+/-)"
                    };
                    Model.Annotations.Add(indicator);
                }

                // Passing true makes OxyPlot refresh its data from the series before redrawing.
                Model.InvalidatePlot(true);
            }
            catch { }
        }

        public void Dispose()
        {
            // Detaching the handler drops the parent's reference to this view model and stops
            // further Scanner.Add calls.
            Parent.BeforeTdrAdd -= Parent_BeforeTdrAdd;
        }
    }
}
