/*
 * Shows one header parameter of many measurements as an animated bar chart, one bar per device
 * folder. StartLoad clears the chart and runs InitParameters on a background task, which chooses
 * each folder's newest usable measurement and collects the distinct parameters; the results are
 * copied into the fields on the UI thread and bound to the parameter box. Changing the selection
 * calls Reset, which computes the value range and starts a timer that grows the bars over repeated
 * redraws through DrawUsingContext, the render control's drawing callback. Dispose detaches the
 * timer so the animation stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using netExtensionLib.Colors;

namespace Privilix.Portable
{
    public partial class MaxValuesControl : IDisposable
    {
        /// <summary>
        /// Each tick adds 0.05 to _factor, so a full animation takes 20 ticks, roughly 300 ms at
        /// this interval.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(15)
        };
        /// <summary>
        /// One entry per bar: the folder, the measurement chosen for it and the folder's full name,
        /// which is used as the label.
        /// </summary>
        private readonly List<Tuple<DeviceFolder, MeasureInfo, string>> _folders = new List<Tuple<DeviceFolder, MeasureInfo, string>>();
        private NamedParameter _selectedParameter;
        private readonly List<NamedParameter> _parameters = new List<NamedParameter>();

        private readonly double _elementWidth;
        private double _min;
        private double _max;
        /// <summary>
        /// Animation progress from 0 to 1; it scales bar height and opacity, and labels and the
        /// maximum line appear only at 1.
        /// </summary>
        private double _factor;
        /// <summary>
        /// A bar's color is picked by mapping its value onto the indices of these 64 colors.
        /// </summary>
        private readonly Color[] _palette = ColorTools
            .PRPD(64)
            .Select(p => p.ToWpfColor())
            .ToArray();

        public MaxValuesControl()
        {
            InitializeComponent();
            _timer.Tick += _timer_Tick;
            // Width in pixels of each bar; Rerender also uses it for the total chart width.
            _elementWidth = 64;
            renderControl.ContextHandler = DrawUsingContext;
        }

        private DeviceFolder _folder;

        /// <summary>
        /// Clears the bars at once and shows the busy indicator until the background load reports
        /// back.
        /// </summary>
        public void StartLoad(DeviceFolder folder)
        {
            _factor = 0;
            _folder = folder;
            _folders.Clear();
            _parameters.Clear();
            simpleIndicator.IsBusy = true;
            Task.Factory.StartNew(InitParameters);
        }

        private void InitParameters()
        {
            // Captured so the UI callback can tell whether StartLoad or Dispose replaced the
            // folder in the meantime.
            var folder = _folder;
            var folders = new List<Tuple<DeviceFolder, MeasureInfo, string>>();
            var parameters = new List<NamedParameter>();
            try
            {
                if (folder == null)
                {
                    return;
                }
                foreach (var fn in folder.GetAllFolders()
                    .Where(f => f.Measures.Any()).Select(f => new { F = f, N = f.GetFullName() })
                    .OrderBy(f => f.N))
                {
                    // Measurements are tried newest first and the loop breaks after the first
                    // accepted one, so each folder gives at most one bar; settings measurements,
                    // those where IsRecOrTest is true, those without header parameters and any
                    // that throw are skipped, letting an older one be tried.
                    foreach (var minfo in fn.F.Measures.OrderByDescending(m => m.Time))
                    {
                        try
                        {
                            // Loaded once and kept on the MeasureInfo, so Min, Max and drawing
                            // reuse them.
                            if (minfo.HeaderParameters == null)
                                minfo.HeaderParameters = minfo.LoadHeaderParameters();
                            if (minfo.Type == MeasureType.Settings || minfo.IsRecOrTest() || minfo.HeaderParameters.Parameters.Count == 0)
                            {
                                continue;
                            }
                            foreach (var np in minfo.HeaderParameters.Parameters)
                            {
                                // Deduplicated by Id; the first folder in name order that has an
                                // Id supplies the entry.
                                if (!parameters.Any(p => p.Id == np.Id))
                                {
                                    parameters.Add(np);
                                }
                            }
                            folders.Add(new Tuple<DeviceFolder, MeasureInfo, string>(fn.F, minfo, fn.N));
                            break;
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                // Runs in finally, so the busy indicator is cleared even when the folder is null
                // or the scan fails; the lists were built locally and are copied into the fields
                // only here, on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (folder != _folder)
                    {
                        return;
                    }
                    _folders.Clear();
                    _folders.AddRange(folders);
                    _parameters.Clear();
                    _parameters.AddRange(parameters);
                    simpleIndicator.IsBusy = false;
                    BindParameters();
                }));
            }
        }

        private void BindParameters()
        {
            try
            {
                // Clearing first makes the box re-read the list, which is the same instance
                // refilled in place.
                paramBox.ItemsSource = null; 
                paramBox.ItemsSource = _parameters;
                // The Id saved in settings wins; otherwise the first parameter is selected. A
                // selection change raises paramBox_SelectionChanged, which restarts the chart
                // through Reset.
                var param = _parameters.FirstOrDefault(p => p.Id == Settings.Default.SelectedParamMaxValues);
                if (param == null)
                {
                    paramBox.SelectedIndex = 0;
                }
                else if (paramBox.SelectedItem != param)
                {
                    paramBox.SelectedItem = param;
                }
            }
            catch
            {

            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The clamp makes _factor land exactly on 1 whether repeated additions of 0.05
                // fall slightly short or overshoot, which matters because the maximum line checks
                // _factor == 1; the final render at 1 adds the labels.
                _factor += .05;
                _factor = Math.Min(_factor, 1);
                if (_factor >= 1)
                {
                    _timer.Stop();
                    Rerender();
                }
                else
                {
                    Rerender();
                }
            }
            catch
            {

            }
        }

        private void Rerender()
        {
            try
            {
                // The cast applies only to _elementWidth, so five folders give 320 pixels; the
                // width counts every folder, even those lacking the selected parameter.
                var w = (int)_elementWidth*_folders.Count;
                if (renderControl.Width != w)
                {
                    renderControl.Width = w;
                }
                renderControl.InvalidateVisual();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Maps value linearly from min..max onto minScale..maxScale and clamps it; a NaN or
        /// infinite result, as when min equals max, gives minScale. Example: Scale(15, 10, 20, 0,
        /// 100) is 50 and Scale(25, 10, 20, 0, 100) is clamped to 100.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var val = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(val) || double.IsInfinity(val))
            {
                return minScale;
            }
            if (val < minScale)
            {
                return minScale;
            }
            if (val > maxScale)
            {
                return maxScale;
            }
            return val;
        }

        /// <summary>
        /// Returns 0 with no selected parameter; folders lacking it are ignored, and if none has it
        /// the result stays double.MinValue. Min mirrors this with double.MaxValue.
        /// </summary>
        public double Max()
        {
            if (_selectedParameter == null)
            {
                return 0;
            }
            var mV = double.MinValue;
            foreach (var tuple in _folders)
            {
                var rV = tuple.Item2.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == _selectedParameter.Id);
                if (rV != null)
                {
                    mV = Math.Max(mV, rV.Value);
                }
            }
            return mV;
        }

        public double Min()
        {
            if (_selectedParameter == null)
            {
                return 0;
            }
            var mV = double.MaxValue;
            foreach (var tuple in _folders)
            {
                var rV = tuple.Item2.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == _selectedParameter.Id);
                if (rV != null)
                {
                    mV = Math.Min(mV, rV.Value);
                }
            }
            return mV;
        }

        private void DrawUsingContext(DrawingContext drawingContext)
        {
            try
            {
                if (_selectedParameter == null)
                {
                    return;
                }
                var h = renderControl.ActualHeight;
                var mn = _min;
                var mx = _max;
                // mD keeps the unpadded maximum for the reference line drawn at the end.
                var mD = mx;
                // Widens the range by 10% of its span on each side, so the smallest bar keeps some
                // height and the largest stays below the top. Example: min 10, max 20 and height
                // 300 give the range 9 to 21, so a value of 20 gets (20 - 9) / 12 * 300 = 275
                // pixels.
                var pd = Math.Abs(mx - mn) * 0.1;
                mn = mn - pd;
                mx = mx + pd;

                double x = 0;
                foreach (var tuple in _folders)
                {
                    var rV = tuple.Item2.HeaderParameters.Parameters.FirstOrDefault(i => i.Id == _selectedParameter.Id);
                    if (rV != null)
                    {
                        var val = rV.Value;
                        var bh = Scale(val, mn, mx, 0, h)*_factor;
                        // Color index and alpha use the same padded range; alpha rises from 10 to
                        // 255 as _factor goes from 0 to 1.
                        var ci = (int) Scale(val, mn, mx, 0, _palette.Length - 1);
                        var bb = new SolidColorBrush(
                            Color.FromArgb((byte) Scale(_factor, 0, 1, 10, 255), _palette[ci].R, _palette[ci].G,
                                _palette[ci].B));
                        drawingContext.DrawRoundedRectangle(bb,
                            new Pen(Brushes.White, 4),
                            new Rect(x,h-bh,_elementWidth, bh),
                            10, 10);
                        if (_factor >= 1)
                        {
                            var ft = new FormattedText(
                                Math.Round(val, 2).ToString(),
                                Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight,
                                new Typeface("SegoeUI"),
                                16, Brushes.DarkBlue);
                            ft.SetFontWeight(FontWeights.Bold);
                            drawingContext.DrawText(ft, new Point(x + _elementWidth / 2 - ft.Width / 2, h-ft.Height));

                            ft = new FormattedText(
                                tuple.Item3+Environment.NewLine + tuple.Item2.Time,
                                Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight,
                                new Typeface("SegoeUI"),
                                16, Brushes.Black);
                            var tx = x + _elementWidth / 2d - ft.Height / 2d;
                            var ty = h - ft.Height;
                            // The name and time label is rotated 90 degrees counterclockwise
                            // around its start point so it reads upward along the bar.
                            drawingContext.PushTransform(new RotateTransform(-90, tx, ty));
                            drawingContext.DrawText(ft, new Point(tx, ty));
                            drawingContext.Pop();
                        }
                        
                        // x advances only for folders that have the parameter, so bars are packed
                        // to the left without gaps.
                        x += _elementWidth;
                    }
                }

                // Once the animation ends, a dark red line and label mark the unpadded maximum
                // across the width of the drawn bars.
                if (_factor == 1)
                {
                    var bh = Scale(mD, mn, mx, 0, h);
                    drawingContext.DrawLine(new Pen(Brushes.DarkRed, 2),
                        new Point(0, h - bh), new Point(x, h - bh));
                    var ft = new FormattedText(
                        Math.Round(mD, 2).ToString(),
                        Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface("SegoeUI"),
                        20, Brushes.DarkRed);
                    ft.SetFontWeight(FontWeights.Bold);
                    drawingContext.DrawText(ft, new Point(0, h - bh-ft.Height));
                }
            }
            catch
            {

            }
        }

        private void paramBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Reset();
        }

        /// <summary>
        /// Recomputes the range for the new selection, redraws with empty bars at _factor 0 and
        /// starts the grow animation; the Id goes into settings so BindParameters can restore it.
        /// </summary>
        public void Reset()
        {
            try
            {
                _selectedParameter = paramBox.SelectedItem as NamedParameter;
                _min = Min();
                _max = Max();
                _factor = 0;
                Rerender();
                _timer.Start();
                if (_selectedParameter != null)
                {
                    Settings.Default.SelectedParamMaxValues = _selectedParameter.Id;
                }
            }
            catch
            {

            }
        }

        public void Dispose()
        {
            try
            {
                _timer.Tick -= _timer_Tick;
                // Clearing _folder also makes the UI callback of a pending InitParameters discard
                // its result.
                _folder = null;
                _timer.Stop();
            }
            catch
            {

            }
        }
    }
}
