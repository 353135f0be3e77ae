/*
 * Plots pulse arrival times from two pulse groups as vertical spikes on one OxyPlot chart, red for
 * Set0 and blue for Set1. Redraw builds a new PlotModel on the thread pool, carries the old X
 * range into it and moves the mouse handler from the old model to the new one. In amplitude mode
 * each spike's height is the pulse amplitude. In difference mode the height is the distance to the
 * nearest pulse of the other group, scaled by msfactor. Double-clicks open pulse details, place
 * vertical marker lines whose distance goes into the title, or reset the X zoom.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using static JalvaRel.Server.Diagnostic.Tools.Properties.Resources;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for TimePlotWindow.xaml
    /// </summary>
    public partial class TimePlotWindow : Window
    {
        /// <summary>
        /// Multiplier applied to arrival-time differences; a difference of 0.0000025 becomes 2.5 on
        /// the chart.
        /// </summary>
        static readonly double msfactor = Math.Pow(10, 6);

        public TimePlotWindow(PulseGroup set0, PulseGroup set1)
        {
            Set0 = set0;
            Set1 = set1;
            InitializeComponent();
            OxyExtensions.SetCustomController(plot);
        }

        public PulseGroup Set0 { get; }
        public PulseGroup Set1 { get; }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The first draw follows the current state of the diff checkbox.
            await Redraw(diff.IsChecked.GetValueOrDefault());
        }

        private async Task Redraw(bool diff)
        {
            try
            {
                // The old model is captured before the await so its visible X range can be copied
                // afterwards.
                var old = plot.Model;
                var val = await Task.Run(() => GetPlotModel(diff));
                if (old != null)
                {
                    // Axes[0] is the bottom axis because GetPlotModel adds it first, so the zoom
                    // survives a switch of mode.
                    val.Axes[0].Minimum = old.DefaultXAxis.ActualMinimum;
                    val.Axes[0].Maximum = old.DefaultXAxis.ActualMaximum;
                    // Unsubscribing keeps the discarded model from still calling Model_MouseDown.
                    old.MouseDown -= Model_MouseDown;
                }
                plot.Model = val;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand); }
        }

        private PlotModel GetPlotModel(bool diff)
        {
            var retVal = new PlotModel();
            var ax = new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                TextColor = OxyColors.Red,
                Title = Amplitude,
            };
            if (diff)
            {
                // Difference mode changes only the Y axis title; the series colours and the X axis
                // stay the same.
                ax.Title = Ns;
            }

            var ax1 = new LinearAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                TextColor = OxyColors.Blue,
                Title = TimeMs
            };
            // The bottom axis must be added first, because Redraw addresses it as Axes[0].
            retVal.Axes.Add(ax1);
            retVal.Axes.Add(ax);

            var dateTimeSeries = new LineSeries
            {
                Color = OxyColor.FromAColor(128, OxyColors.Red),
                Decimator = Decimator.Decimate,
                StrokeThickness = 2
            };
            var dateTimeSeries1 = new LineSeries()
            {
                Color = OxyColor.FromAColor(128, OxyColors.Blue),
                Decimator = Decimator.Decimate,
                StrokeThickness = 2
            };
            // In difference mode each group is measured against the other one, so both series are
            // computed symmetrically.
            AddPoints(Set0, dateTimeSeries, diff, Set1);
            AddPoints(Set1, dateTimeSeries1, diff, Set0);
            retVal.Series.Add(dateTimeSeries);
            retVal.Series.Add(dateTimeSeries1);
            // Subscribed on every new model; Redraw removes it from the previous one.
            retVal.MouseDown += Model_MouseDown;
            return retVal;
        }

        /// <summary>
        /// Each pulse adds a triple of points (baseline, value, baseline) at the same X, so one
        /// line series draws separate spikes joined along zero.
        /// </summary>
        private void AddPoints(PulseGroup set, LineSeries line, bool diff, PulseGroup other)
        {
            if (diff)
            {
                foreach (var p in set.Items.SelectMany(i => i.Pulses))
                {
                    line.Points.Add(new DataPoint(p.ActualTimeOfArrival, 0));
                    // The nearest pulse of the other group is found by sorting all of its pulses
                    // by absolute time distance and taking the first.
                    var cc = other.Items.SelectMany(i => i.Pulses).OrderBy(i => Math.Abs(i.ActualTimeOfArrival - p.ActualTimeOfArrival)).FirstOrDefault();
                    // With an empty other group cc is null and the pulse adds only a baseline
                    // point.
                    if (cc != null)
                    {
                        // For example, pulses at 0.0010000 and 0.0010025 give 0.0000025 × 10^6 =
                        // 2.5.
                        line.Points.Add(new DataPoint(p.ActualTimeOfArrival, Math.Abs((p.ActualTimeOfArrival - cc.ActualTimeOfArrival) * msfactor)));
                        line.Points.Add(new DataPoint(p.ActualTimeOfArrival, 0));

                    }
                }
            }
            else
            {
                var pulses = set.Items.SelectMany(i => i.Pulses);
                foreach (var p in pulses)
                {
                    line.Points.Add(new DataPoint(p.ActualTimeOfArrival, 0));
                    // The amplitude is rounded to four decimals before plotting.
                    line.Points.Add(new DataPoint(p.ActualTimeOfArrival, Math.Round(p.ActualAmplitude, 4)));
                    line.Points.Add(new DataPoint(p.ActualTimeOfArrival, 0));
                }
            }
        }

        private async void Model_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                var model = plot.Model;
                if (model == null) return;

                // Only double-clicks are handled; single clicks fall through to the plot's normal
                // controller.
                if (e.ClickCount > 1)
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        if (e.ModifierKeys == OxyModifierKeys.Control)
                        {
                            // The first series (Set0) is used only to convert the screen position
                            // into data coordinates.
                            var cur = model.Series.OfType<LineSeries>().FirstOrDefault();
                            if (cur != null)
                            {
                                var point = cur.InverseTransform(e.Position);
                                // The pulse nearest to the clicked X is searched across both
                                // groups off the UI thread.
                                var v = await Task.Run(() => Set0.Items.SelectMany(i => i.Pulses)
                                .Concat(Set1.Items.SelectMany(i => i.Pulses))
                                .OrderBy(p => Math.Abs(p.ActualTimeOfArrival - point.X)).FirstOrDefault());
                                if (v != null)
                                {
                                    new PulseInfoWindow(v) { Owner = this }.Show();
                                }
                                e.Handled = true;
                                return;
                            }
                        }
                        else
                        {
                            var cur = model.Series.OfType<LineSeries>().FirstOrDefault();
                            if (cur != null)
                            {
                                var scr = cur.InverseTransform(e.Position);
                                // Markers cycle: the first click adds one, the second adds a
                                // second and updates the title, and the third clears both and
                                // starts again with one.
                                if (model.Annotations.Count > 1)
                                {
                                    model.Annotations.Clear();
                                }
                                LineAnnotation currentAnnotation = new LineAnnotation
                                {
                                    Type = LineAnnotationType.Vertical,
                                    StrokeThickness = 2,
                                    LineStyle = LineStyle.Dash,
                                    X = scr.X,
                                    Color = OxyColors.Red
                                };
                                model.Annotations.Add(currentAnnotation);
                                if (model.Annotations.Count > 1)
                                {
                                    // For example, markers at 0.0100 and 0.0125 give 0.0025 × 10^6
                                    // = 2500 in the title.
                                    var delta = Math.Abs((model.Annotations[0] as LineAnnotation).X - (model.Annotations[1] as LineAnnotation).X) * msfactor;
                                    Title = $"{Math.Round(delta)} {Ns}";
                                }
                                plot.InvalidatePlot(true);
                                e.Handled = true;
                                return;

                            }
                        }
                    }
                    else if (e.ChangedButton == OxyMouseButton.Right)
                    {
                        model.DefaultXAxis.Minimum = double.NaN; //reset min and max to actual filled data (min & max)
                        model.DefaultXAxis.Maximum = double.NaN;
                        model.DefaultXAxis.Reset();           //make sure plot is redrawn
                        plot.InvalidatePlot(true);
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand); }
        }

        private async void Diff_Checked(object sender, RoutedEventArgs e)
        {
            // Toggling the mode rebuilds the whole model, while Redraw keeps the current X range.
            await Redraw(diff.IsChecked.GetValueOrDefault());
        }
    }
}
