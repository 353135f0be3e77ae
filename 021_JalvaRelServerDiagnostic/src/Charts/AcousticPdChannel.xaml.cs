/*
 * Code-behind for a WPF chart control that plots one acoustic channel either as a phase-resolved
 * heatmap (when Summary is set) or as an amplitude-over-time trace with a reference sine and two
 * vertical cursors. Each ItemsSource change increments a generation counter and builds the OxyPlot
 * model on a worker task. The finished model, the busy indicator and the cursor panel are updated
 * through the dispatcher, and only if no newer build has started since. After each build, peak and
 * RMS figures for the matching entry in the channel owner's ElecticPD list are computed and
 * written to the footer. Double-clicks on the trace move the two cursors in turn, and a
 * double-click on the header raises HeaderDoubleClick.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using OW = OxyPlot.Wpf;
using W = System.Windows.Controls;
using Res = JalvaRel.Server.Diagnostic.Tools.Properties.Resources;

namespace JalvaRel.Server.Diagnostic.Charts;

/// <summary>
/// Логика взаимодействия для AcousticPdChannel.xaml
/// </summary>
public partial class AcousticPdChannel : System.ComponentModel.INotifyPropertyChanged
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        "Title", typeof(string), typeof(AcousticPdChannel), new FrameworkPropertyMetadata());

    public string Title
    {
        get
        {
            return (string)GetValue(TitleProperty);
        }

        set
        {
            SetValue(TitleProperty, value);
        }
    }

    /// <summary>
    /// GetPeakRms uses the Channel value captured when the build started, but the footer frequency
    /// labels read this property again on the UI thread.
    /// </summary>
    public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register(
        "Channel", typeof(AcousticChannel), typeof(AcousticPdChannel), new FrameworkPropertyMetadata());

    public AcousticChannel Channel
    {
        get
        {
            return (AcousticChannel)GetValue(ChannelProperty);
        }

        set
        {
            SetValue(ChannelProperty, value);
        }
    }

    /// <summary>
    /// WPF calls ItemsSourceChanged only when the stored value actually changes, so assigning the
    /// same collection instance again does not rebuild the chart.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        "ItemsSource", typeof(IEnumerable<IAcousticPoint>), typeof(AcousticPdChannel), new FrameworkPropertyMetadata(null, ItemsSourceChanged));

    public IEnumerable<IAcousticPoint> ItemsSource
    {
        get
        {
            return (IEnumerable<IAcousticPoint>)GetValue(ItemsSourceProperty);
        }

        set
        {
            SetValue(ItemsSourceProperty, value);
        }
    }

    /// <summary>
    /// Static dependency-property callback that forwards the change to the instance that owns the
    /// property.
    /// </summary>
    private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AcousticPdChannel chart)
        {
            chart.ItemsSourceChanged();
        }
    }

    /// <summary>
    /// Both model builders lock on this, so overlapping worker tasks build their models one at a
    /// time.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Captured on the UI thread at construction so that worker threads format axis titles and
    /// numbers in the same culture.
    /// </summary>
    private readonly System.Globalization.CultureInfo _culture;
    /// <summary>
    /// Generation number of the latest build, changed only in ItemsSourceChanged; every dispatched
    /// callback compares its captured number with it and quits if they differ.
    /// </summary>
    private int _build;

    public AcousticPdChannel()
    {
        InitializeComponent();
        OxyExtensions.SetCustomController(plotSrc);
        _culture = Thread.CurrentThread.CurrentUICulture;
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Plain property rather than a dependency property, so the worker thread can read it; true
    /// selects the heatmap, false the time trace.
    /// </summary>
    public bool Summary { get; set; }

    /// <summary>
    /// Starts a rebuild and shows the busy indicator; it also runs when the summary option is
    /// checked.
    /// </summary>
    internal void ItemsSourceChanged()
    {
        indicator.IsBusy = true;
        // Example: two quick changes start builds 1 and 2; when build 1's result reaches the
        // dispatcher, _build is already 2, so that model is thrown away.
        var build = ++_build;
        // A null source clears the plot at once; the counter has already been increased, so any
        // build still running is ignored when it finishes.
        if (ItemsSource is null)
        {
            plotSrc.Model = null;
            indicator.IsBusy = false;
            return;
        }

        cursorPanel.Visibility = Visibility.Collapsed;

        // ItemsSource, Channel and the build number are captured here because dependency
        // properties can only be read on the UI thread.
        Task.Factory.StartNew(s => GetModelAsync(s),
            new Tuple<IEnumerable<IAcousticPoint>, AcousticChannel, int>(ItemsSource, Channel, build));
    }

    private void GetModelAsync(object state)
    {
        if (state is Tuple<IEnumerable<IAcousticPoint>, AcousticChannel, int> tuple)
        {
            try
            {
                // Materialises the source once on the worker thread, so both builders enumerate a
                // fixed array.
                var pulses = tuple.Item1.ToArray();
                PlotModel model;

                if (Summary)
                {
                    model = CreateDataModel(pulses);
                }
                else
                {
                    model = CreateDataModelSrc(pulses);
                }

                // Background priority lets the model swap wait until more urgent UI work is done.
                _ = Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
                 {
                     if (tuple.Item3 != _build)
                     {
                         return;
                     }

                     try
                     {
                         plotSrc.Model = m;

                         // In the heatmap model there are no line annotations, so GetCursorText
                         // returns without changing the labels.
                         GetCursorText();
                     }
                     catch
                     {
                         //ignored
                     }
                 }), System.Windows.Threading.DispatcherPriority.Background, model);
            }
            catch
            {
                // A failed build, for example an empty source in the heatmap, clears the plot, but
                // only if this build is still the current one.
                _ = Dispatcher.BeginInvoke(new Action(() =>
                  {
                      if (tuple.Item3 == _build)
                      {
                          plotSrc.Model = null;
                      }
                  }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            finally
            {
                // Runs on the worker thread whether or not the build succeeded, and posts its own
                // footer update.
                GetPeakRms(tuple.Item2);

                _ = Dispatcher.BeginInvoke(new Action(() =>
                  {
                      if (tuple.Item3 != _build)
                      {
                          return;
                      }

                      // The cursor panel is shown only for the time trace with data; ItemsSource
                      // is enumerated again here on the UI thread.
                      if (!Summary && ItemsSource is not null && ItemsSource.Any())
                      {
                          cursorPanel.Visibility = Visibility.Visible;
                      }

                      indicator.IsBusy = false;
                  }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }


    /// <summary>
    /// Finds the ElecticPD entry whose Number matches the channel and passes it to
    /// RmsPeakF12alculator. If there is no match, the result is null, or any step throws, the
    /// footer keeps its previous text.
    /// </summary>
    private void GetPeakRms(AcousticChannel channel)
    {
        try
        {
            // A null channel leaves pdChannel null and returns early; a null Owner throws and is
            // swallowed by the catch below.
            var pdChannel = channel?.Owner.ElecticPD?.FirstOrDefault(e => e.Number == channel.Number);

            if (pdChannel is null)
            {
                return;
            }

            var r = RmsPeakF12alculator.Calculate(pdChannel);

            if (r is null)
            {
                return;
            }


            _ = Dispatcher.BeginInvoke(new Action<RmsPeakF12alculator.ACResult>(r =>
              {
                  // The result object is modified in place: each value is multiplied by 1000 to go
                  // with the Milivolts unit label.
                  r.Peak *= 1000;
                  r.Rms *= 1000;
                  r.P50 *= 1000;
                  r.P100 *= 1000;

                  // P50 is labelled with the channel frequency and P100 with twice that; for
                  // example, 50 Hz gives the labels "50 Hz" and "100 Hz".
                  var freqEl = $"{Math.Round(Channel.Frequancy)} {Res.Hz}";
                  var freqPo = $"{Math.Round(Channel.Frequancy) * 2} {Res.Hz}";
                  var measure = Res.Milivolts;

                  footer.Text = $"{Res.Peak}: {DoubleTools.SmartRound(r.Peak)} {measure}   {Res.Rms}: {DoubleTools.SmartRound(r.Rms)} {measure}   {freqEl}: {DoubleTools.SmartRound(r.P50)} {measure}   {freqPo}: {DoubleTools.SmartRound(r.P100)} {measure}";

              }), r);
        }
        catch
        {
            //ignore
        }
    }

    /// <summary>
    /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps the result.
    /// Example: 180 in 0..360 mapped onto 0..359 gives 179.5. If min equals max, the division
    /// yields NaN or infinity and minScale is returned.
    /// </summary>
    private static double Scale(double value, double min, double max, double minScale, double maxScale)
    {
        var r = (minScale + (((value - min) / (max - min)) * (maxScale - minScale)));

        if (double.IsNaN(r) || double.IsInfinity(r))
        {
            return minScale;
        }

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

    /// <summary>
    /// Builds the summary heatmap: phase in degrees along the bottom, amplitude as a percentage of
    /// the largest absolute amplitude up the side.
    /// </summary>
    public PlotModel CreateDataModel(IAcousticPoint[] pulses)
    {
        lock (_lock)
        {
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = _culture;

            var plotModel = new PlotModel();
            // The Updated handler snaps the axes back when panning or zooming goes beyond 0–360 or
            // 0–100.
            plotModel.Updated += model_Updated;

            plotModel.PlotAreaBackground = OxyColors.WhiteSmoke;
            plotModel.Background = OxyColors.White;

            // A transparent LowColor with a tiny Minimum makes the zero cells invisible, so only
            // filled columns are drawn.
            var color = new LinearColorAxis
            {
                Position = AxisPosition.None,
                Palette = OxyPalettes.Jet(64),

                LowColor = OxyColors.Transparent,
                Minimum = 0.0000000001,
                IsAxisVisible = false,
                Title = Res.Count,
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,
            };

            plotModel.Axes.Add(color);

            // Despite its name, this axis has no Position set, so OxyPlot places it on the left,
            // where it carries amplitude in percent.
            var xAxis = new LinearAxis()
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                TextColor = OxyColors.Red,
                Title = $"{Res.Amplitude}, %",
                TickStyle = TickStyle.Inside,
                Minimum = 0,
                Maximum = 100,
            };
            plotModel.Axes.Add(xAxis);

            var yAxis = new LinearAxis()
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                TextColor = OxyColors.Blue,
                MajorStep = 45.0,
                MinorStep = 15.0,
                Title = Res.Phase,
                TickStyle = TickStyle.Inside,
                Minimum = 0,
                Maximum = 360,
            };

            plotModel.Axes.Add(yAxis);

            var heatmapSeries = new HeatMapSeries
            {
                Interpolate = true,
                CoordinateDefinition = HeatMapCoordinateDefinition.Edge,
            };

            // The grid has 360 phase columns by 256 amplitude rows, laid over 0–360 by 0–100
            // through the X0/X1 and Y0/Y1 edges.
            var xcount = 360;
            var ycount = 256;
            var xmin = 0;
            var ymin = 0;
            var ymax = 100;

            // Max throws on an empty array; GetModelAsync catches that and clears the plot.
            var max = pulses.Max(p => Math.Abs(p.Amplitude));


            heatmapSeries.Data = new double[xcount, ycount];
            heatmapSeries.X0 = xmin;
            heatmapSeries.X1 = 360;
            heatmapSeries.Y0 = ymin;
            heatmapSeries.Y1 = ymax;

            // Pulses are grouped by phase rounded to a whole degree, and each group contributes
            // one column based on its largest absolute amplitude.
            foreach (var gr in pulses.GroupBy(p => Math.Round(p.Phase, 0)))
            {
                var valueM = Math.Abs(gr.Max(g => Math.Abs(g.Amplitude)));
                // Example: a group peak of 0.3 against an overall peak of 0.6 gives a value of 50.
                var value = valueM / max * 100;

                // Phase is clamped into 0..359, so a rounded phase of 360 lands in the same column
                // as 359.
                var x = (int)Scale(gr.Key, 0, 360, 0, xcount - 1);


                // Fills the column from the bottom; a value of 50 gives a Scale result of 127.5,
                // so rows 0–127 each receive 50, and both height and colour reflect the value.
                for (int y = 0; y < (int)Scale(value, 0, 100, 0, ycount - 1); y++)
                {
                    if (x >= 0 && y >= 0)
                    {
                        heatmapSeries.Data[x, y] += value;
                    }
                }
            }

            plotModel.Series.Add(heatmapSeries);

            var side = new LineSeries
            {
                Color = OxyColors.Gray,
                TrackerFormatString = "{1}: {2:0.00}\n{3}: {4:0.00}",
                LineStyle = LineStyle.Dash,
                StrokeThickness = 2.0,

            };

            // Grey dashed reference sine every 2 degrees, swinging between 0 and 100 around 50.
            for (int a = 0; a < 360; a += 2)
            {
                var y = (Math.Sin(0.017453292519943295 * a) * 50) + 50;
                side.Points.Add(new DataPoint(a, y));
            }

            plotModel.Series.Add(side);
            return plotModel;
        }
    }

    /// <summary>
    /// Compares the model currently shown, not the sender, against the fixed ranges; DefaultXAxis
    /// is the horizontal phase axis and DefaultYAxis the vertical amplitude axis. Errors are
    /// swallowed.
    /// </summary>
    private void model_Updated(object sender, System.EventArgs e)
    {
        try
        {
            if (plotSrc.Model is not null && plotSrc.Model.DefaultXAxis is not null)
            {
                if (plotSrc.Model.DefaultXAxis.ActualMaximum > 360)
                {
                    plotSrc.Model.DefaultXAxis.Reset();
                }

                if (plotSrc.Model.DefaultXAxis.ActualMinimum < 0)
                {
                    plotSrc.Model.DefaultXAxis.Reset();
                }

                if (plotSrc.Model.DefaultYAxis.ActualMaximum > 100)
                {
                    plotSrc.Model.DefaultYAxis.Reset();
                }

                if (plotSrc.Model.DefaultYAxis.ActualMinimum < 0)
                {
                    plotSrc.Model.DefaultYAxis.Reset();
                }
            }
        }
        catch
        {
            //ignored
        }
    }

    /// <summary>
    /// Builds the time trace: amplitude against time in milliseconds, with a reference sine and two
    /// cursors. An empty source yields a model with axes only.
    /// </summary>
    public PlotModel CreateDataModelSrc(IEnumerable<IAcousticPoint> pulses)
    {
        lock (_lock)
        {
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = _culture;

            var plotModel = new PlotModel
            {
                PlotAreaBackground = OxyColors.WhiteSmoke,
                Background = OxyColors.White,
            };

            var xAxis = new LinearAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                TextColor = OxyColors.Red,
                Title = Res.Milivolts,
                TickStyle = TickStyle.Inside,
            };
            plotModel.Axes.Add(xAxis);

            var yAxis = new LinearAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                TextColor = OxyColors.Blue,
                Title = Res.TimeMs,
                TickStyle = TickStyle.Inside,
            };

            plotModel.Axes.Add(yAxis);

            if (pulses.Any())
            {
                var dataSeries = new FilteredLine(OxyColors.Blue)
                {
                    StrokeThickness = 1,
                };

                // Starting min and max at 0 keeps zero inside the range the reference sine is
                // scaled to.
                var min = 0d;
                var max = 0d;
                var maxTime = 0d;
                var channel = pulses.First().Owner;

                foreach (var p in pulses)
                {
                    // Time is multiplied by 1000 to match the TimeMs axis title.
                    dataSeries.Points.Add(new DataPoint(p.Time * 1000, p.Amplitude));

                    min = Math.Min(p.Amplitude, min);
                    max = Math.Max(p.Amplitude, max);
                    maxTime = Math.Max(p.Time, maxTime);
                }

                dataSeries.TrackerFormatString = "{1}: {2:0.00}\n{3}: {4:0.00}";

                plotModel.Series.Add(dataSeries);

                var sinSeries = new FilteredLine(OxyColors.Gray)
                {

                    TrackerFormatString = "{1}: {2:0.00}\n{3}: {4:0.00}",
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 2.0,
                };

                // Number of periods in the trace. Example: 50 Hz and a last time of 0.04 s give 2
                // periods, so x runs to 720 degrees, and x = 360 plots at 360/(360·50)·1000 = 20
                // ms.
                var xmax = channel.Frequancy * maxTime;

                for (double x = 0; x < xmax * 360.0; x += 2)
                {
                    var sin = Math.Sin(ConvertToRadians(x));
                    // The sine is stretched from -1..1 onto the data's min..max, so it spans the
                    // same height as the signal.
                    sinSeries.Points.Add(new DataPoint(x / (360 * channel.Frequancy) * 1000, Scale(sin, -1, 1, min, max)));
                }

                plotModel.Series.Add(sinSeries);

                // The cursors start at the beginning and end of the trace; GetCursorText takes the
                // first and last line annotation as the two cursors.
                var cursor1 = new LineAnnotation
                {
                    Layer = AnnotationLayer.AboveSeries,
                    Type = LineAnnotationType.Vertical,
                    X = 0,
                    StrokeThickness = 2,
                    Color = OxyColors.Red
                };

                plotModel.Annotations.Add(cursor1);

                var cursor2 = new LineAnnotation
                {
                    Layer = AnnotationLayer.AboveSeries,
                    Type = LineAnnotationType.Vertical,
                    X = (maxTime * 1000),
                    StrokeThickness = 2,
                    Color = OxyColors.Red
                };

                plotModel.Annotations.Add(cursor2);

                // Only the time trace reacts to double-clicks.
                plotModel.MouseDown += model_MouseDown;
            }

            return plotModel;
        }
    }

    /// <summary>
    /// Orders the two cursor positions so the labels show the earlier time, the later time and
    /// their difference. Example: cursors at 30 and 10 show 10.00, 30.00 and 20.00. A missing model
    /// throws and is ignored.
    /// </summary>
    public void GetCursorText()
    {
        try
        {
            var cursors = plotSrc.Model.Annotations.OfType<LineAnnotation>();

            var cursor1 = cursors.FirstOrDefault();
            var cursor2 = cursors.LastOrDefault();

            if (cursor1 is null || cursor2 is null)
            {
                return;
            }

            var q1 = Math.Min(cursor1.X, cursor2.X);
            var q2 = Math.Max(cursor1.X, cursor2.X);


            x1v.Text = $"{q1:0.00} {Res.Miliseconds}";
            x2v.Text = $"{q2:0.00} {Res.Miliseconds}";
            x2x1v.Text = $"{(q2 - q1):0.00} {Res.Miliseconds}";
            cursorPanel.Visibility = Visibility.Visible;
        }
        catch
        {
            //ignored
        }
    }

    /// <summary>
    /// A left double-click moves the cursor at position _index to the clicked time, converted to
    /// data coordinates through the first FilteredLine. _index then flips, so successive
    /// double-clicks move the two cursors in turn.
    /// </summary>
    private void model_MouseDown(object sender, OxyMouseDownEventArgs e)
    {
        try
        {
            if (e.ChangedButton == OxyMouseButton.Left && e.ClickCount > 1)
            {
                var series1 = plotSrc.Model.Series.OfType<FilteredLine>().FirstOrDefault();

                if (series1 is not null)
                {
                    var p = series1.InverseTransform(e.Position);

                    var cursor1 = plotSrc.Model.Annotations.OfType<LineAnnotation>().Select((a, i) => new { A = a, I = i }).Where(i => i.I == _index).Select(i => i.A).FirstOrDefault();

                    if (cursor1 is not null)
                    {
                        cursor1.X = p.X;

                        GetCursorText();
                    }

                    // Redraws with updated data so the moved cursor appears.
                    plotSrc.InvalidatePlot(true);
                }

                e.Handled = true;
                _index = _index == 0 ? 1 : 0;
            }
        }
        catch
        {
            //ignored
        }
    }

    public static double ConvertToRadians(double angle)
    {
        return (0.017453292519943295 * angle);
    }
    /// <summary>
    /// Always 0 or 1; selects which cursor the next double-click moves.
    /// </summary>
    private int _index;

    public static int LastSelected { get; set; } = -1;

    private void summary_Checked(object sender, RoutedEventArgs e)
    {
        ItemsSourceChanged();
    }

    /// <summary>
    /// Only left double-clicks on the header border are forwarded, as HeaderDoubleClick.
    /// </summary>
    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount > 1 && e.ChangedButton == MouseButton.Left)
        {
            HeaderDoubleClick?.Invoke(this, e);
        }
    }

    public event MouseButtonEventHandler HeaderDoubleClick;
}
