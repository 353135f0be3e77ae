/*
 * Shows the frequency spectrum of a list of acoustic samples and lets the user pick a frequency
 * band on it, then produces a band-limited copy of the signal. Setting ItemsSource stamps a new
 * session and starts FFT on a background task, which builds a PlotModel and hands it to the UI
 * thread only if the session is still current. Two vertical red line annotations mark the band, a
 * shaded rectangle fills it, and the range slider mirrors it as fractions of the x axis. Moving
 * the band by double-click or by slider (debounced by a 150 ms timer) runs Back, which keeps only
 * the chosen bins, inverse-transforms them into FilteredPoints and raises Filtered.
 */
using JalvaRel.Data;
using FFT;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ToolsResources = JalvaRel.Server.Diagnostic.Tools.Properties.Resources;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Логика взаимодействия для AcousticPdFFT.xaml
    /// </summary>
    public partial class AcousticPdFFT : UserControl
    {
        /// <summary>
        /// One-shot debounce timer: range_RangeChanged restarts it on every slider move, so Back
        /// runs only once the slider has been still for 150 ms.
        /// </summary>
        private readonly DispatcherTimer _timer = 
            new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(150.0) };
        /// <summary>
        /// Stamp of the current data source; background work carrying an older stamp drops its
        /// result instead of overwriting newer data.
        /// </summary>
        private long _session = DateTime.Now.Ticks;

        /// <summary>
        /// Band edges in the x axis units used when a new model is built; a new model keeps the
        /// previous model's band, or falls back to 0 to 290000.
        /// </summary>
        private double _currentFrom;
        private double _currentTo = 290000.0;
        /// <summary>
        /// Used to turn FFT bin indices into frequencies; replaced by the first point owner's rate
        /// whenever a non-empty source is set.
        /// </summary>
        private int _samplingRate = 3000000;

        /// <summary>
        /// Cleared while range_RangeChanged runs, so that model_Updated does not push the line
        /// positions back into the slider that is being dragged.
        /// </summary>
        private bool _canUpdateRange = true;
            
        /// <summary>
        /// Forward FFT of the current source, shared by FFT (which writes it) and Back (which
        /// filters and inverts a copy of it).
        /// </summary>
        private Complex[] _input;
        /// <summary>
        /// Number of source points, taken before zero-padding to a power of two.
        /// </summary>
        private int _sourceLen = 0;

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(List<IAcousticPoint>), typeof(AcousticPdFFT),
                new FrameworkPropertyMetadata(null, ItemsSourceChanged));

        public AcousticPdFFT()
        {
            InitializeComponent();
            plot.SetCustomController();
            _timer.Tick += _timer_Tick;
        }

        public void SetSelectionBorderVisibility(Visibility visibility)
        {
            selectionBorder.Visibility = visibility;
        }

        public List<IAcousticPoint> ItemsSource
        {
            get => (List<IAcousticPoint>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AcousticPdFFT chart)
            {
                chart.ItemsSourceChanged();
            }
        }

        internal void ItemsSourceChanged()
        {
            // A new stamp makes any FFT still running for the previous list discard its result.
            _session = DateTime.Now.Ticks;
            if (plot.Model != null)
            {
                // The old model is about to be replaced, so its handlers are detached; FFT
                // attaches them to each new model.
                plot.Model.MouseDown -= model_MouseDown;
                plot.Model.Updated -= model_Updated;
            }
            if (ItemsSource == null)
            {
                plot.Model = null;
                return;
            }

            // Annotations are read from the outgoing model before it is replaced, so the user's
            // band survives a change of data; ordering by X makes l1 the lower edge and l2 the
            // upper one.
            LineAnnotation l1 = plot?.Model?.Annotations?.OfType<LineAnnotation>().OrderBy(a => a.X).FirstOrDefault();
            LineAnnotation l2 = plot?.Model?.Annotations?.OfType<LineAnnotation>().OrderBy(a => a.X).LastOrDefault();
            if (l1 != null && l2 != null)
            {
                _currentFrom = l1.X;
                _currentTo = l2.X;
            }
            else
            {
                _currentFrom = 0.0;
                _currentTo = 290000.0;
            }
            if (ItemsSource.Count > 0)
            {
                // An empty list keeps the previous sampling rate.
                _samplingRate = ItemsSource[0].Owner.SamplingRate;
            }

            // The list and the session stamp travel together, so the worker can later tell whether
            // its result is still wanted.
            AcousticPdControl.Factory.StartNew(FFT, new Tuple<List<IAcousticPoint>, long>(ItemsSource, _session));
        }

        /// <summary>
        /// Set by the background FFT, so it reflects the latest list only once that task has
        /// started.
        /// </summary>
        public int SourceLen => _sourceLen;

        /// <summary>
        /// Read only while FFT builds a model, so a change shows on the next data source.
        /// </summary>
        public bool TransparentModelBackground { get; set; }

        /// <summary>
        /// Shared by every instance; it makes the session check and the store into _input one step,
        /// so a stale run cannot overwrite a newer transform.
        /// </summary>
        private static readonly object fftLock = new object();

        /// <summary>
        /// Runs on a background task; any exception is swallowed, leaving the previous plot in
        /// place.
        /// </summary>
        private void FFT(object state)
        {
            try
            {
                if (!(state is Tuple<List<IAcousticPoint>, long> t))
                {
                    return;
                }

                // The worker takes the UI thread's cultures so that resource titles and number
                // formats match the rest of the control.
                Thread.CurrentThread.CurrentCulture = Dispatcher.Thread.CurrentCulture;
                Thread.CurrentThread.CurrentUICulture = Dispatcher.Thread.CurrentUICulture;


                var points = t.Item1;
                if (points == null)
                {
                    return;
                }
                int len = 0;
                _sourceLen = points.Count;

                // Finds the smallest power of two strictly greater than the point count, as the
                // transform needs. For 1000 points len is 1024; for exactly 1024 it is 2048; for
                // an empty list it is 2. Above 2^29 points len stops at 2^29 and the copy below
                // truncates.
                for (int i = 1; i < 30; i++)
                {
                    len = (int)Math.Pow(2, i);
                    if (len > points.Count)
                    {
                        break;
                    }
                }
                // Entries past the last point stay at their default value, padding the signal up
                // to len.
                Complex[] input = new Complex[len];
                int c = Math.Min(len, points.Count);
                for (int i = 0; i < c; i++)
                {
                    input[i] = new Complex(points[i].Amplitude, 0);
                }

                // Checked before the costly transform to skip work for a source already replaced.
                if (t.Item2 != _session)
                {
                    return;
                }
                FourierTransform.FFT(input, FourierTransform.Direction.Forward);
                lock (fftLock)
                {
                    if (t.Item2 != _session)
                    {
                        return;
                    }
                    _input = input;
                }

                var model = new PlotModel
                {
                    PlotMargins = new OxyThickness(50, -5, -5, 20),
                    Title = ToolsResources.SpectrumAc,
                    TitleFontSize = 12,
                };
                model.Updated += model_Updated;
                model.MouseDown += model_MouseDown;

                model.PlotAreaBackground = OxyColors.WhiteSmoke;

                if (TransparentModelBackground)
                {
                    model.Background = OxyPlot.OxyColors.Transparent;
                }
                else
                {
                    model.Background = OxyPlot.OxyColors.White;
                }

                LinearAxis y = new LinearAxis
                {
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                    TextColor = OxyPlot.OxyColors.Red,
                    Title = ToolsResources.AmpMv,
                    TickStyle = OxyPlot.Axes.TickStyle.Inside
                };
                model.Axes.Add(y);
                LinearAxis x = new LinearAxis
                {
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                    Position = OxyPlot.Axes.AxisPosition.Bottom,
                    AxisTitleDistance = 0,
                    TextColor = OxyPlot.OxyColors.Blue,
                    Title = ToolsResources.Hz,
                    TickStyle = OxyPlot.Axes.TickStyle.Inside
                };
                model.Axes.Add(x);

                var s3 = new FilteredLine() { Color = OxyColors.Blue };
                s3.TrackerFormatString = "{1}: {2:0}\n{3}: {4:0.000}";

                // Width of one FFT bin in Hz; at 3000000 samples per second and len 2048 it is
                // about 1464.8.
                double k = _samplingRate / (double)_input.Length;
                double cur = 0.0;
                double max = 0.0;
                // Walks bins up to the Nyquist bin, skips those under 1000 Hz, and emits one point
                // per at least 20 Hz of spectrum carrying the peak magnitude seen since the last
                // point. With bins of about 11.4 Hz two bins are merged per point; with bins wider
                // than 20 Hz every bin is plotted. The loop stops after the first plotted point
                // above 300000 Hz.
                for (int i = 1; i < _input.Length / 2; i++)
                {
                    double fr = i * k;
                    if (fr < 1000.0)
                    {
                        continue;
                    }
                    max = Math.Max(_input[i].Magnitude, max);
                    cur += k;
                    if (cur < 20.0)
                    {
                        continue;
                    }
                    cur = 0.0;
                    s3.Points.Add(new DataPoint(fr, max));                    
                    max = 0.0;
                    if (i * k > 300000.0)
                    {
                        break;
                    }
                }

                model.Series.Add(s3);

                // The two band lines start at the band carried over from the previous model.
                LineAnnotation a1 = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    X = _currentFrom,
                    StrokeThickness = 2.0,
                    Color = OxyColors.Red
                };
                model.Annotations.Add(a1);

                LineAnnotation a2 = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    X = _currentTo,
                    StrokeThickness = 2.0,
                    Color = OxyColors.Red
                };
                model.Annotations.Add(a2);

                // Band shading starts empty and drawn below the curve; ApplyFilter and
                // range_RangeChanged stretch it over the band.
                var ar = new RectangleAnnotation()
                {
                    Fill = OxyColor.FromAColor(64, OxyColors.DodgerBlue),
                    Layer = AnnotationLayer.BelowSeries,
                    MinimumX = 0.0,
                    MaximumX = 0.0
                };
                model.Annotations.Add(ar);

                // The model is built off the UI thread but installed on it, and the session is
                // checked again because a newer source may have been set meanwhile.
                Dispatcher.BeginInvoke(new Action<PlotModel, long>((m, i) =>
                {
                    if (i != _session)
                    {
                        return;
                    }
                    plot.Model = m;
                    GetCursorText();

                }), DispatcherPriority.Background, model, t.Item2);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Bin-to-frequency conversion using half of samples/nFFT as the step: i = 10, samples =
        /// 3000000, nFFT = 1024 gives 10 × 1464.84 ≈ 14648.4.
        /// </summary>
        public static double Index2Freq(int i, double samples, int nFFT)
        {
            return i * (samples / nFFT / 2.0);
        }

        /// <summary>
        /// After each model update, maps the sorted line positions to 0..1 fractions of the visible
        /// x range and moves the slider to match, so zooming or panning keeps the slider aligned
        /// with the lines.
        /// </summary>
        private void model_Updated(object sender, EventArgs e)
        {
            try
            {
                if (!_canUpdateRange)
                {
                    return;
                }
                var model = plot.Model;
                if (model == null)
                {
                    return;
                }
                double[] arr = plot.Model.Annotations.OfType<LineAnnotation>().Select(a => a.X).OrderBy(x => x).ToArray();
                if (arr.Length > 1)
                {
                    range.From = Scale(arr[0], model.DefaultXAxis.ActualMinimum, model.DefaultXAxis.ActualMaximum, 0.0, 1.0);
                    range.To = Scale(arr[1], model.DefaultXAxis.ActualMinimum, model.DefaultXAxis.ActualMaximum, 0.0, 1.0);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the lower edge, upper edge and width of the band, rounded. Min and Max make the
        /// result independent of which line lies left: lines at 150000.6 and 20000.4 show 20000,
        /// 150001 and 130000.
        /// </summary>
        public void GetCursorText()
        {
            try
            {
                IEnumerable<LineAnnotation> m = plot.Model.Annotations.OfType<LineAnnotation>();
                LineAnnotation f = m.FirstOrDefault();
                LineAnnotation e = m.LastOrDefault();

                if (f == null || e == null)
                {
                    return;
                }

                double f1 = Math.Min(f.X, e.X);
                double f2 = Math.Max(f.X, e.X);

                x1v.Text = string.Format("{0} {1}", Math.Round(f1), ToolsResources.Hz);
                x2v.Text = string.Format("{0} {1}", Math.Round(f2), ToolsResources.Hz);
                x2x1v.Text = string.Format("{0} {1}", Math.Round(f2 - f1), ToolsResources.Hz);
            }
            catch { }
        }

        /// <summary>
        /// Replaces both lines with fresh ones at v0 and v1 and resets the double-click target to
        /// the first line. resetRectangle empties the shading instead of spanning v0..v1;
        /// resetRangeSlider moves the slider too, which range_RangeChanged turns off because the
        /// slider is already the source of the change.
        /// </summary>
        public void ResetAnnotations(bool resetRangeSlider = true, double v0 = 0.0d, double v1 = 290000.0, bool resetRectangle = true)
        {
            var model = plot.Model;
            if (model == null)
            {
                return;
            }

            _index = 0;

            foreach (var item in plot.Model.Annotations.OfType<LineAnnotation>().ToArray())
            {
                model.Annotations.Remove(item);
            }

            RectangleAnnotation r = plot.Model.Annotations.OfType<RectangleAnnotation>().FirstOrDefault();
            if (r != null)
            {
                if (resetRectangle)
                {
                    r.MinimumX = 0.0;
                    r.MaximumX = 0.0;
                }
                else
                {
                    r.MinimumX = v0;
                    r.MaximumX = v1;
                }
            }

            if (resetRangeSlider)
            {
                range.From = Scale(v0, model.DefaultXAxis.ActualMinimum, model.DefaultXAxis.ActualMaximum, 0.0, 1.0);
                range.To = Scale(v1, model.DefaultXAxis.ActualMinimum, model.DefaultXAxis.ActualMaximum, 0.0, 1.0);
            }

            LineAnnotation l1 = new LineAnnotation()
            {
                Type = LineAnnotationType.Vertical,
                X = v0,
                Color = OxyColors.Red
            };
            model.Annotations.Add(l1);

            LineAnnotation l2 = new LineAnnotation()
            {
                Type = LineAnnotationType.Vertical,
                X = v1,
                Color = OxyColors.Red
            };
            model.Annotations.Add(l2);

            GetCursorText();

            plot.InvalidatePlot(true);
        }

        /// <summary>
        /// A left double-click moves the line at position _index among the line annotations to the
        /// clicked x, converted from screen to data coordinates through the curve, then refilters;
        /// ApplyFilter flips _index, so successive double-clicks move the two lines in turn.
        /// </summary>
        private void model_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                if (e.ChangedButton == OxyMouseButton.Left && e.ClickCount > 1)
                {
                    var s = plot.Model.Series.OfType<FilteredLine>().FirstOrDefault();
                    if (s != null)
                    {
                        var p = s.InverseTransform(e.Position);
                        LineAnnotation l = plot.Model.Annotations
                            .OfType<LineAnnotation>()
                            .Select((a, i) => new { A = a, I = i })
                            .Where(i => i.I == _index)
                            .Select(i => i.A)
                            .FirstOrDefault();
                        if (l != null)
                        {
                            l.X = p.X;
                        }
                        ApplyFilter();
                        e.Handled = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the band-pass on a background task, then syncs the slider, the shading and the
        /// edge texts with the lines. Back receives a copy because it rewrites its array into bin
        /// indices, which would spoil the Hz values still used here for the slider.
        /// </summary>
        internal void ApplyFilter()
        {
            double[] arr = plot.Model.Annotations.OfType<LineAnnotation>().Select(a => a.X).OrderBy(x => x).ToArray();
            if (arr.Length > 1)
            {
                Task.Factory.StartNew(Back, arr.ToArray());

                range.From = Scale(arr[0], plot.Model.DefaultXAxis.ActualMinimum, plot.Model.DefaultXAxis.ActualMaximum, 0.0, 1.0);
                range.To = Scale(arr[1], plot.Model.DefaultXAxis.ActualMinimum, plot.Model.DefaultXAxis.ActualMaximum, 0.0, 1.0);
            }

            IEnumerable<LineAnnotation> m = plot.Model.Annotations.OfType<LineAnnotation>();
            LineAnnotation a1 = m.FirstOrDefault();
            LineAnnotation a2 = m.LastOrDefault();
            if (a1 != null && a2 != null)
            {
                RectangleAnnotation r = plot.Model.Annotations.OfType<RectangleAnnotation>().FirstOrDefault();

                if (r != null)
                {
                    r.MinimumX = a1.X;
                    r.MaximumX = a2.X;
                }
            }

            GetCursorText();

            plot.InvalidatePlot(true);
            _index = _index == 0 ? 1 : 0;
        }

        /// <summary>
        /// Result of the last inverse transform; Back writes it from a background task just before
        /// Filtered is raised.
        /// </summary>
        public Complex[] FilteredPoints { get; set; }

        /// <summary>
        /// Raised by Back on the background task that did the filtering, not on the UI thread.
        /// </summary>
        public event EventHandler Filtered;
        protected virtual void OnFiltered()
        {
            Filtered?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Expects at least two band edges in Hz. Dividing by the bin width turns them into bin
        /// indices, truncated to int. It keeps bins m0..m1 and their mirror bins len-m1..len-m0 on
        /// the negative-frequency side, so the inverse stays the transform of a real signal; other
        /// bins keep their default value. With len 2048, bins of about 1464.84 Hz and a band of
        /// 20000..150000 Hz, it keeps bins 13..102 and 1946..2035.
        /// </summary>
        private void Back(object state)
        {
            try
            {
                if (!(state is double[] arr))
                {
                    return;
                }

                double fk = _samplingRate / (double)_input.Length;
                for (int j = 0; j < arr.Length; j++)
                {
                    arr[j] = arr[j] / fk;
                }
                Complex[] filtered = new Complex[_input.Length];
                int m0 = (int)Math.Min(arr[0], arr[1]);
                int m1 = (int)Math.Max(arr[0], arr[1]);
                int m2 = _input.Length - m1;
                int m3 = _input.Length - m0;

                for (int i = 0; i < _input.Length; i++)
                {
                    if ((i >= m0 && i <= m1) || (i >= m2 && i <= m3))
                    {
                        filtered[i] = _input[i];
                    }
                }

                FourierTransform.FFT(filtered, FourierTransform.Direction.Backward);
                FilteredPoints = filtered;

                OnFiltered();
            }
            catch (Exception ex)
            {
                // Errors are shown to the user instead of being swallowed like the ones in FFT.
                MessageBox.Show(ex.Message, ToolsResources.Error);
            }
        }

        private void plot_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Release();
        }

        /// <summary>
        /// Ends any drag in progress on the range slider; both preview mouse-up handlers route
        /// here.
        /// </summary>
        public void Release()
        {
            range.Release();
        }

        /// <summary>
        /// Passes mouse movement to the range slider so a drag can go on while the pointer is
        /// outside it.
        /// </summary>
        public void Move(MouseEventArgs e)
        {
            range.Move(e);
        }

        /// <summary>
        /// Linear map from [min, max] to [minScale, maxScale], clamped to that range. 145000 in
        /// 0..290000 gives 0.5 on 0..1. When min equals max the division yields NaN or infinity,
        /// and the result is minScale.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double x = minScale + ((value - min) / (max - min)) * (maxScale - minScale);
            if (double.IsNaN(x) || double.IsInfinity(x))
            {
                return minScale;
            }
            if (x < minScale)
            {
                return minScale;
            }
            if (x > maxScale)
            {
                return maxScale;
            }
            return x;
        }

        /// <summary>
        /// Stopping first makes the timer fire once per pause; a new array is passed because Back
        /// modifies its argument.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            var state = new double[] { v0, v1 };
            Task.Factory.StartNew(Back, state);
        }

        /// <summary>
        /// Latest band edges in x axis units from the slider, read when the debounce timer fires.
        /// </summary>
        private double v0, v1;

        /// <summary>
        /// Which line annotation the next double-click moves: 0 for the first in collection order,
        /// 1 for the second.
        /// </summary>
        private int _index = 0;

        /// <summary>
        /// Turns the slider fractions into axis values, redraws the lines and shading at once, and
        /// defers the costly filter to the timer; _canUpdateRange is restored in finally, even on
        /// early return or error.
        /// </summary>
        private void range_RangeChanged(object sender, RangeEventArgs e)
        {
            try
            {
                _canUpdateRange = false;

                var model = plot.Model;
                if (model?.DefaultXAxis == null)
                {
                    return;
                }
                // The slider fraction is mapped back through the current visible range, so the
                // same slider position means different frequencies at different zoom levels.
                v0 = Scale(e.Min, 0.0, 1.0, model.DefaultXAxis.ActualMinimum, model.DefaultXAxis.ActualMaximum);
                v1 = Scale(e.Max, 0.0, 1.0, model.DefaultXAxis.ActualMinimum, model.DefaultXAxis.ActualMaximum);

                {
                    var r = plot.Model.Annotations.OfType<RectangleAnnotation>().FirstOrDefault();
                    if (r != null)
                    {
                        r.MinimumX = v0;
                        r.MaximumX = v1;
                    }
                }

                // Slider and rectangle resets are both off here, because the slider already holds
                // these values and the shading was just set to v0..v1.
                ResetAnnotations(false, v0, v1, false);

                _timer.Stop();
                _timer.Start();
            }
            catch { }
            finally
            {
                _canUpdateRange = true;
            }
        }

        private void UserControl_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Release();
        }
    }
}
