/*
 * Draws a temperature profile along a distance axis into an off-screen bitmap that is shown by the
 * image element. Readings at or below absolute zero count as no-data and are greyed out as a cut
 * region. Readings are binned by distance, and each bin keeps its highest reading. Short profiles
 * are stretched to 512 columns, and each column becomes a bar coloured by thresholds or by a
 * palette. Redraw is the central step: property setters and UpdateScale trigger it, Render
 * recreates the bitmap when the layout size changes, and SetupCable positions the cable strip, the
 * max marker and the joint images.
 */
using netExtensionLib.Colors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Interaction logic for TemperatureScale.xaml
    /// </summary>
    public partial class TemperatureScale : UserControl
    {
        #region Constructors

        public TemperatureScale()
        {
            InitializeComponent();
        }

        #endregion

        #region Fields

        /// <summary>
        /// 256-entry palette for the non-fixed colour mode; Redraw maps a reading onto indices
        /// 0..255 of it.
        /// </summary>
        private System.Drawing.Color[] _palette = ColorTools.PRPD(256);
        /// <summary>
        /// Sentinel for a missing reading: any value at or below it is left out of min, max and
        /// average and is treated as part of a cut.
        /// </summary>
        private const double NULL_TEMPERATURE = -273.15;
        /// <summary>
        /// Joint markers; AddJoints turns each one into an image in jointRoot, and SetupCable
        /// places the images by Distance.
        /// </summary>
        List<TemperatureScaleJoint> _voids = new List<TemperatureScaleJoint>();
        double _warning = 65;
        double _alarm = 90;
        double? _min;
        double? _max;
        private RenderTargetBitmap _buffer;
        /// <summary>
        /// Distance range set by UpdateScale; when both ends are set it takes priority over the
        /// range of the readings in Redraw and SetupCable.
        /// </summary>
        double? _dMin;
        double? _dMax;
        /// <summary>
        /// Vertical range of the bars, recomputed on every Redraw from the readings and widened to
        /// include Warning and Alarm plus 5% padding.
        /// </summary>
        double _actualMin;
        double _actualMax;
        /// <summary>
        /// When both forced ends are set, they replace the computed vertical range. Setting them
        /// does not redraw by itself.
        /// </summary>
        double? _forceActualMin;
        double? _forceActualMax;
        bool _fixedColor = false;
        double? _minDistance;
        double? _maxDistance;
        bool _useMinAsStart = false;
        /// <summary>
        /// Hottest valid reading from the last Redraw; SetupCable uses its distance to place the
        /// poly marker. It is reset to null at the start of each Redraw.
        /// </summary>
        TemperatureScaleValue _maxValue;
        DrawingVisual drawingVisual = new DrawingVisual();
        #endregion

        #region Properties

        /// <summary>
        /// When true, the distances printed in the max and min labels are shifted by MinDistance,
        /// if MinDistance is set.
        /// </summary>
        public bool ScaleFromZero { get; set; }


        /// <summary>
        /// Min and Max only take part when both are set; they then fix the palette range instead of
        /// the observed extremes. Their setters do not redraw.
        /// </summary>
        public double? Min
        {
            get { return _min; }
            set
            {
                _min = value;
            }
        }

        public double? Max
        {
            get { return _max; }
            set
            {
                _max = value;
            }
        }

        /// <summary>
        /// Warning and Alarm set the orange and red lines, the fixed-colour thresholds and the
        /// lower bound of the vertical range. A change to either one triggers Redraw.
        /// </summary>
        public double Warning
        {
            get { return _warning; }
            set
            {
                if (_warning == value) return;
                _warning = value;
                Redraw();
            }
        }
        public double Alarm
        {
            get { return _alarm; }
            set
            {
                if (_alarm == value) return;
                _alarm = value;
                Redraw();
            }
        }

        /// <summary>
        /// The setter only clears the old images; the next Redraw rebuilds them from the new list.
        /// </summary>
        public List<TemperatureScaleJoint> Voids
        {
            get { return _voids; }
            set
            {
                _voids = value;
                jointRoot.Children.Clear();
            }
        }

        /// <summary>
        /// Builds one 10x12 image per joint, picking the picture by joint type. The joint is kept
        /// in Tag so that SetupCable can read its Distance, and hovering dims the image to 0.7
        /// opacity. Any exception ends the loop silently, which leaves only the images built so
        /// far.
        /// </summary>
        private void AddJoints()
        {
            try
            {
                jointRoot.Children.Clear();
                for (int i = 0; i < _voids.Count; i++)
                {
                    string type;
                    switch (_voids[i].Type)
                    {
                        case TemperatureScaleJointType.Start:
                            type = "joint_e_s.png";
                            break;
                        case TemperatureScaleJointType.End:
                            type = "joint_e_f.png";
                            break;
                        default:
                            type = "joint_e.png";
                            break;
                    }
                    var source = new Image()
                    {
                        ClipToBounds = true,
                        Stretch = Stretch.Fill,
                        ToolTip = _voids[i].Name,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Tag = _voids[i],
                        Height = 12,
                        Width = 10,
                        Source = GetImage(type)
                    };
                    jointRoot.Children.Add(source);
                    source.MouseEnter += source_MouseEnter;
                    source.MouseLeave += source_MouseLeave;
                }
            }
            catch { }
        }

        private void source_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            (sender as FrameworkElement).Opacity = 1;
        }

        private void source_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            (sender as FrameworkElement).Opacity = 0.7;
        }

        /// <summary>
        /// Loads a picture from this assembly's Images folder through a pack URI.
        /// </summary>
        private ImageSource GetImage(string uri)
        {
            var myBitmapImage = new System.Windows.Media.Imaging.BitmapImage();

            myBitmapImage.BeginInit();
            myBitmapImage.UriSource = new Uri("pack://application:,,,/JalvaRel.CommonControlos;component/Images/" + uri);
            myBitmapImage.EndInit();

            return myBitmapImage;
        }

        /// <summary>
        /// Fills gaps in a reading list at 1-unit distance steps. It expects the list to be sorted
        /// by Distance, because the first and last items give the range. For example, distances 0,
        /// 1, 3 with values 10, 20, 30 give 0:10, 1:20, 2:20, 3:30. An empty input gives an empty
        /// list.
        /// </summary>
        public static List<TemperatureScaleValue> AverageValues(List<TemperatureScaleValue> value)
        {
            List<TemperatureScaleValue> res = new List<TemperatureScaleValue>();
            if (value.Count == 0) return res;
            var min = value[0].Distance;
            var max = value[value.Count - 1].Distance;
            res = new List<TemperatureScaleValue>();
            TemperatureScaleValue prev = null;
            for (var i = min; i <= max; i++)
            {
                // Exact equality, so only readings whose distance is the first distance plus a
                // whole number are matched; others are dropped from the result.
                var val = value.Where(v => v.Distance == i).FirstOrDefault();
                if (val != null)
                {
                    res.Add(val);
                    prev = val;
                }
                else if (prev != null)
                {
                    res.Add(new TemperatureScaleValue() { Distance = i, Value = prev.Value });
                }

            }
            return res;
        }

        public List<TemperatureScaleValue> Values
        {
            get { return _values; }
            set
            {
                _values = value;
                // CheckScale returns true when it has rebuilt the bitmap, which already redraws,
                // so Redraw is not called a second time.
                if(!CheckScale()) Redraw();
            }
        }
        List<TemperatureScaleValue> _values = new List<TemperatureScaleValue>();
        #endregion

        #region OnRender
        /// <summary>
        /// While the control has zero size, Render returns false and the base rendering is skipped.
        /// If an exception is thrown, the base rendering still runs.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            try
            {
                if (!Render()) return;
                base.OnRender(drawingContext);
            }
            catch
            {
                base.OnRender(drawingContext);
            }
        }

        /// <summary>
        /// Replaces the bitmap with one of the current root size at 96 DPI, shows it in image and
        /// redraws into it. This is the only place where _buffer is created, so Redraw draws
        /// nothing before the first OnRender.
        /// </summary>
        private bool Render()
        {
            if ((int)root.ActualWidth == 0 || (int)root.ActualHeight == 0)
                return false;

            _buffer = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96,
                                            PixelFormats.Pbgra32);

            image.Source = _buffer;
            Redraw();

            return true;
        }
        #endregion

        /// <summary>
        /// Linear map from [min, max] onto [minScale, maxScale], clamped at both ends. For example,
        /// Scale(50, 0, 100, 0, 200) gives 100 and Scale(150, 0, 100, 0, 200) gives 200.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            if (value <= min)
                return minScale;
            if (value >= max)
                return maxScale;

            var res = minScale + (value - min) / (max - min) * (maxScale - minScale);
            // When min equals max the division gives NaN or infinity, and the lower end is
            // returned instead.
            if (Double.IsNaN(res) || Double.IsInfinity(res)) return minScale;
            if (res < minScale) return minScale;
            if (res > maxScale) return maxScale;

            return res;
        }

        /// <summary>
        /// Can be called from another thread: the redraw is queued on the dispatcher at Background
        /// priority.
        /// </summary>
        public void UpdateScale(double min, double max)
        {
            _dMin = min;
            _dMax = max;
            Dispatcher.BeginInvoke(new Action(Redraw), System.Windows.Threading.DispatcherPriority.Background);
        }

        public double ActualMin { get { return _actualMin; } }
        public double ActualMax { get { return _actualMax; } }
        public double? ForceActualMin { 
            get {return _forceActualMin; }

            set
            {
                if (_forceActualMin == value) return;
                _forceActualMin = value;
            }
        }
        public double? ForceActualMax
        {
            get { return _forceActualMax; }

            set
            {
                if (_forceActualMax == value) return;
                _forceActualMax = value;
            }
        }


        public bool FixedColor
        {
            get { return _fixedColor; }

            set
            {
                if (_fixedColor == value) return;
                _fixedColor = value;
                Redraw();
            }
        }

        /// <summary>
        /// These three setters do not redraw; the values take effect on the next Redraw.
        /// </summary>
        public double? MinDistance { get { return _minDistance; } set { _minDistance = value; } }
        public double? MaxDistance { get { return _maxDistance; } set { _maxDistance = value; } }
        public bool UseMinAsStart { get { return _useMinAsStart; } set { _useMinAsStart = value; } }

        #region Redraw
        /// <summary>
        /// Rebuilds the whole picture in drawingVisual and then renders it into _buffer. Besides
        /// drawing, it updates the actual range, _maxValue and every text label, and it calls
        /// SetupCable. Any exception is swallowed, which leaves the previous picture in place.
        /// </summary>
        private void Redraw()
        {
            try
            {
                _maxValue = null;

                // Joints are rebuilt only when the count changes. The Voids setter clears the old
                // images, so a new list is always rebuilt here.
                if (_voids != null && jointRoot.Children.Count != _voids.Count)
                {
                    AddJoints();
                }

                // Joints are still rebuilt above even when there is no bitmap yet.
                if (_buffer == null) return;

                int n = 512;
                _buffer.Clear();

                using (var dc = drawingVisual.RenderOpen())
                {
                    double width = _buffer.Width;
                    double height = _buffer.Height;

                    var min = 0.0;
                    var max = 0.0;

                    if (Values != null && Values.Count > 0 && Values.Any())
                    {
                        // Only valid readings take part in min, max, average and palette range;
                        // the full list is still used for the distance range and for cut
                        // detection.
                        var values = Values.Where(v => v.Value > NULL_TEMPERATURE).ToArray();

                        // Initial vertical range is 0 to Alarm, raised to the hottest reading
                        // below. The lower end stays 0 unless valid readings replace it.
                        _actualMin = 0;
                        _actualMax = Alarm;

                        var count = Math.Min(Values.Count, n);

                        var maxV = values.OrderByDescending(v => v.Value).FirstOrDefault();
                        var minV = values.OrderBy(v => v.Value).FirstOrDefault();

                        if (maxV != null)
                        {
                            _actualMax = maxV.Value;
                        }

                        if (Min != null && Max != null)
                        {
                            min = Min.Value;
                            max = Max.Value;

                            if (values.Length > 0)
                            {
                                _actualMin = values.Min(i => i.Value);
                            }
                        }
                        else
                        {
                            if (minV != null)
                            {
                                min = minV.Value;
                                _actualMin = minV.Value;
                            }
                            if (maxV != null)
                            {
                                max = maxV.Value;
                            }
                        }

                        double? average = null;

                        if (values.Length > 0)
                            average = values.Average(v => v.Value);

                        double maxScale;
                        double minScale;

                        // The horizontal axis uses the UpdateScale range when both ends are set,
                        // otherwise the span of all reading distances, including no-data ones.
                        if (_dMin.HasValue && _dMax.HasValue)
                        {
                            maxScale = _dMax.Value;
                            minScale = _dMin.Value;
                        }
                        else
                        {
                            maxScale = Values.Max(v => v.Distance);
                            minScale = Values.Min(v => v.Distance);
                        }

                        // Number of bins: at most 512, at most the distance span in whole units,
                        // and at least 1. For example, 1000 readings over 0..300 give 300 bins,
                        // which are later stretched to 512 columns.
                        count = Math.Max(1, Math.Min((int)Math.Abs(maxScale - minScale), count));

                        var heights = new double[count];

                        for (int i = 0; i < count; i++)
                        {
                            heights[i] = double.NaN;
                        }

                        var n1 = _palette.Length - 1;

                        // Readings more than 5 units outside the axis range are skipped; those
                        // within 5 units are clamped into the edge bins by Scale.
                        var maxTemp = maxScale + 5;
                        var minTemp = minScale - 5;

                        var cutpoints = new List<Cut>();
                        Cut currentCute = null;
                        double sum = 0.0;
                        double cnt = 0.0;
                        var xMax = double.MaxValue;
                        var xMin = double.MinValue;
                        foreach (var value in _values)
                        {
                            // xMax ends up holding the smallest distance and xMin the largest;
                            // xMin later sets the right edge of the cut region.
                            xMax = Math.Min(xMax, value.Distance);
                            xMin = Math.Max(xMin, value.Distance);
                            if (value.Distance < minTemp || value.Distance > maxTemp) continue;

                            // A run of consecutive no-data readings forms one Cut. C0 gets the
                            // first distance of the run and C1 follows the last one; a valid
                            // reading ends the run, so the next no-data reading starts a new Cut.
                            if (value.Value <= NULL_TEMPERATURE)
                            {
                                if (currentCute == null)
                                {
                                    currentCute = new Cut() { C0 = value.Distance };
                                    cutpoints.Add(currentCute);
                                }

                                currentCute.C1 = value.Distance;
                                continue;
                            }

                            if (currentCute != null)
                            {
                                currentCute = null;
                            }
                            sum += value.Value;
                            cnt++;
                            // Rounds the distance to the nearest bin. Several readings in one bin
                            // keep the highest value, and bins with no reading stay NaN and draw
                            // no bar.
                            var index = (int)Math.Round(Scale(value.Distance, minScale, maxScale, 0, count - 1), 0);
                            if (Double.IsNaN(heights[index]))
                            {
                                heights[index] = value.Value;
                            }
                            else
                            {
                                heights[index] = Math.Max(heights[index], value.Value);
                            }
                        }

                        // Fewer than 512 bins are linearly stretched to 512 columns. NaN gaps stay
                        // NaN across their span.
                        if (count < n)
                        {
                            heights = Interpolate(heights, 512);
                            count = heights.Length;
                        }

                        var w = width / count;
                        var t = 0.0;
                        var currentBrush = Brushes.Green;

                        // The range always includes Warning and Alarm so that both lines are on
                        // screen. It is then padded by 5% of its span on each side; for example,
                        // 0..100 becomes -5..105.
                        _actualMax = Math.Max(_alarm, _actualMax);
                        _actualMax = Math.Max(_warning, _actualMax);

                        _actualMin = Math.Min(_alarm, _actualMin);
                        _actualMin = Math.Min(_warning, _actualMin);

                        var del = Math.Abs(_actualMax - _actualMin);
                        _actualMin -= del * 0.05;
                        _actualMax += del * 0.05;

                        double maxAct = _actualMax;
                        double minAct = _actualMin;

                        // Forced bounds are padded the same way, and the forced maximum is raised
                        // to at least Alarm. _actualMax and _actualMin keep the computed values.
                        if (_forceActualMin.HasValue && _forceActualMax.HasValue)
                        {
                            _forceActualMax = Math.Max(_forceActualMax.Value, _alarm);
                            del = Math.Abs(_forceActualMax.Value - _forceActualMin.Value);
                            minAct = _forceActualMin.Value - del * 0.05;
                            maxAct = _forceActualMax.Value + del * 0.05;
                        }

                        dc.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(0, 0, width, height));

                        // Y of temperature 0. Bars are drawn from this line to the reading, so
                        // positive readings grow upward and negative ones downward.
                        var minScaleY = Scale(0, minAct, maxAct, 0, height);

                        for (int i = 0; i < count; i++)
                        {
                            int index = 0;
                            if (Double.IsNaN(heights[i])) continue;

                            // Fixed mode uses traffic-light colours. When Warning is at or below
                            // Alarm (strictly below if Alarm is negative), readings above Warning
                            // are gold and readings above Alarm are red. Otherwise the comparisons
                            // are reversed, so low readings are flagged.
                            if (FixedColor)
                            {
                                var def = false;
                                if (Alarm < 0)
                                {
                                    if (Warning < Alarm)
                                    {
                                        def = true;
                                    }
                                }
                                else
                                {
                                    if (Warning <= Alarm)
                                    {
                                        def = true;
                                    }
                                }
                                currentBrush = Brushes.Green;

                                if(def)
                                {
                                    if (heights[i] > Warning) currentBrush = Brushes.Gold;
                                    if (heights[i] > Alarm) currentBrush = Brushes.Red;
                                }
                                else
                                {
                                    if (heights[i] < Warning) currentBrush = Brushes.Gold;
                                    if (heights[i] < Alarm) currentBrush = Brushes.Red;
                                }
                            }
                            else
                            {
                                // Palette index from the reading's place between min and max.
                                // Scale clamps it to 0..255, so readings outside the range take
                                // the end colours.
                                index = (int)Scale(heights[i], min, max, 0, n1);
                                currentBrush = _palette[index].ToWpfBrush();
                            }
                            t = Scale(heights[i], minAct, maxAct, 0, height);
                            var x = Scale(i, 0, count, 0, width);
                            // A bar is drawn for each non-NaN column, with width/count as its
                            // width.
                            dc.DrawRectangle(currentBrush, new Pen(currentBrush, 1), new Rect(x, height - Math.Max(t, minScaleY), w, Math.Abs(t - minScaleY)));
                        }

                        // Orange and red lines at Warning and Alarm; a dashed line marks 0 °C, in
                        // the same colour as the background.
                        var warnY = height - Scale(_warning, minAct, maxAct, 0, height);
                        dc.DrawLine(new Pen(Brushes.Orange, 1), new System.Windows.Point(0, warnY), new System.Windows.Point(width, warnY));

                        warnY = height - Scale(_alarm, minAct, maxAct, 0, height);
                        dc.DrawLine(new Pen(Brushes.Red, 1), new System.Windows.Point(0, warnY), new System.Windows.Point(width, warnY));

                        warnY = height - Scale(0, minAct, maxAct, 0, height);
                        dc.DrawLine(new Pen(Brushes.WhiteSmoke, 1) { DashStyle = new DashStyle(new double[] { 5 }, 5) },
                            new System.Windows.Point(0, warnY), new System.Windows.Point(width, warnY));

                        if (average != null)
                        {
                            var averageY = Scale(average.Value, minAct, maxAct, 0, height);
                            warnY = height - averageY;
                            dc.DrawLine(new Pen(Brushes.Blue, 1) { DashStyle = new DashStyle(new double[] { 5 }, 5) },
                           new System.Windows.Point(0, warnY), new System.Windows.Point(width, warnY));

                            // The average label is placed at the dashed average line only when it
                            // stays clear of the max and min labels; otherwise it is blanked.
                            if (averageY + avBox.ActualHeight / 4 < height - maxBox.FontSize && averageY - avBox.ActualHeight / 4 > minBox.FontSize)
                            {
                                avBox.Margin = new Thickness(0, 0, 0, averageY - avBox.ActualHeight / 2);
                                avBox.Text = string.Format("{0:0}°C", average.Value);
                            }
                            else
                            {
                                avBox.Text = null;
                            }
                        }
                        else
                        {
                            avBox.Text = null;
                        }
                        // Removes the 5% padding again, so the labels show the unpadded range
                        // ends.
                        maxBox.Text = string.Format("{0:0}°C", _actualMax - del * 0.05);
                        minBox.Text = string.Format("{0:0}°C", _actualMin + del * 0.05);


                        _maxValue = maxV;

                        // The grey cut region runs from the smallest C0 among the cuts to the
                        // largest reading distance, with a line at each edge. The cutBox label
                        // sits 1% of the width to the right of the left edge.
                        if (cutpoints.Any(c => c.CanUse()))
                        {
                            var cc0 = Scale(cutpoints.Min(c => c.C0), minScale, maxScale, 0, width);
                            var cc1 = Scale(xMin, minScale, maxScale, 0, width);
                            dc.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(cc0, 0, cc1 - cc0, height));
                            dc.DrawLine(new Pen(Brushes.Gray, 1), new System.Windows.Point(cc0, 0), new System.Windows.Point(cc0, height));
                            dc.DrawLine(new Pen(Brushes.Gray, 1), new System.Windows.Point(cc1, 0), new System.Windows.Point(cc1, height));

                            cutBox.Margin = new Thickness(cc0 + width * 0.01, 0, 0, 0);

                            if (cutBox.Visibility != System.Windows.Visibility.Visible) cutBox.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            if (cutBox.Visibility != System.Windows.Visibility.Collapsed) cutBox.Visibility = System.Windows.Visibility.Collapsed;
                        }

                        // SetupCable runs after _maxValue is set, so the max marker moves to the
                        // hottest reading of this pass.
                        SetupCable(width);

                        if (cnt > 0)
                        {
                            AverageBlock.Text = String.Format("{0} {1}°C", Properties.Resources.AverageValue, (Math.Round(sum / cnt, 1)) );
                        }
                        else
                        {
                            AverageBlock.Text = String.Format("{0} ~", Properties.Resources.AverageValue);
                        }

                        if (maxV != null)
                        {
                            var maxDist = maxV.Distance;

                            // With ScaleFromZero, the printed distance is measured from
                            // MinDistance rather than from the raw origin.
                            if (ScaleFromZero)
                            {
                                if (MinDistance.HasValue)
                                {
                                    maxDist -= MinDistance.Value;
                                }
                            }

                            maxBlock.Text = String.Format("{0} {1}°C, L={2:0}м", Properties.Resources.MaxValue, (Math.Round(maxV.Value, 1)), maxDist);
                        }
                        else
                        {
                            maxBlock.Text = String.Format("{0} ~", Properties.Resources.MaxValue);
                        }
                        if (minV != null)
                        {
                            var minDist = minV.Distance;

                            if (ScaleFromZero)
                            {
                                if (MinDistance.HasValue)
                                {
                                    minDist -= MinDistance.Value;
                                }
                            }

                            minBlock.Text = String.Format("{0} {1}°C, L={2:0}м", Properties.Resources.MinValue, (Math.Round(minV.Value, 1)), minDist);
                        }
                        else
                        {
                            minBlock.Text = String.Format("{0} ~", Properties.Resources.MinValue);
                        }
                    }
                    else
                    {
                        // With no readings, the range labels show Alarm and Warning and the
                        // statistics show "~". _maxValue stays null, so the marker is not moved.
                        SetupCable(width);
                        avBox.Text = null;
                        maxBox.Text = string.Format("{0:0}°C", _alarm);
                        minBox.Text = string.Format("{0:0}°C", _warning);
                        maxBlock.Text = String.Format("{0} ~", Properties.Resources.MaxValue);
                        minBlock.Text = String.Format("{0} ~", Properties.Resources.MinValue);
                        AverageBlock.Text = String.Format("{0} ~", Properties.Resources.AverageValue);

                        dc.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(0, 0, width, height));
                    }
                }

                _buffer.Render(drawingVisual);
            }
            catch { }
        }
        #endregion

        #region SetupCable
        /// <summary>
        /// Positions the cable strip, the max-value marker and the joint images along the bitmap
        /// width gWidth. Exceptions are swallowed.
        /// </summary>
        private void SetupCable(double gWidth)
        {
            try
            {
                var minScale = _minDistance;
                var maxScale = _maxDistance;


                // Range priority: UpdateScale range first, then MinDistance/MaxDistance, then the
                // span of the readings. The last is used only when neither MinDistance nor
                // MaxDistance is set. If only one end ends up set, nothing is positioned.
                if (_dMin.HasValue && _dMax.HasValue)
                {
                    minScale = _dMin;
                    maxScale = _dMax;
                }

                if (!minScale.HasValue && !maxScale.HasValue && _values.Count > 0)
                {
                    minScale = _values.Min(v => v.Distance);
                    maxScale = _values.Max(v => v.Distance);
                }

                if (minScale.HasValue && maxScale.HasValue)
                {
                    var divider = 0.0;

                    // Shifts the range so that it starts at 0; every distance below is offset by
                    // the same amount.
                    divider = minScale.Value;
                    maxScale = maxScale - divider;
                    minScale = minScale - divider;

                    if (_maxValue != null)
                    {
                        var allUnit = Scale(_maxValue.Distance - divider, minScale.Value, maxScale.Value, 0, gWidth);

                        poly.Margin = new Thickness(allUnit, 0, 0, -6);

                        SetVisible(poly, _maxValue.Distance - divider, minScale.Value, maxScale.Value);
                    }

                    // After the shift, the cable starts 2.5 from the left and spans the rest of
                    // gWidth. For example, with gWidth 400 its width is 397.5.
                    cable.Margin = new Thickness(Scale(0, minScale.Value, maxScale.Value, 0, gWidth) + 2.5, 2.5, 2.5, 2.5);
                    cable.Width = Math.Max(Scale(maxScale.Value - minScale.Value, minScale.Value, maxScale.Value, 0, gWidth) - cable.Margin.Left, 0);

                    foreach (var item in jointRoot.Children.OfType<Image>())
                    {
                        var info = item.Tag as TemperatureScaleJoint;
                        if (info != null)
                        {
                            var allUnit = Scale(info.Distance - divider, minScale.Value, maxScale.Value, 0, gWidth);
                            // Centres each 10-wide joint image on its distance by moving it left
                            // by half its width.
                            item.Margin = new Thickness(allUnit - item.Width / 2, 0, 0, 0);
                        }
                    }
                }
            }
            catch { }
        }
        #endregion

        #region Interpolate
        /// <summary>
        /// Spreads a bin array over count slots. Segment i ends at slot
        /// round(i·(count−1)/(length−1)), and each slot is filled by linear steps from the previous
        /// value. For example, 3 bins into 512 slots give segments 0..255 and 256..510. A segment
        /// touching a NaN bin is filled with NaN. Arrays shorter than 2 are returned unchanged.
        /// </summary>
        private static double[] Interpolate(double[] array, int count)
        {
            if (array.Length < 2) return array;

            var interoled = new double[count];

            var prevL = 0;
            var nextL = 0;
            for (int i = 1; i < array.Length; i++)
            {
                nextL = (int)Math.Round(Scale(i, 0, array.Length - 1, 0, count - 1), 0);
                if (Double.IsNaN(array[i - 1]) || Double.IsNaN(array[i]))
                {
                    for (int j = prevL; j < nextL; j++)
                    {
                        interoled[j] = Double.NaN;
                    }
                    prevL = nextL;
                    continue;
                }
                var t = (array[i] - array[i - 1]) / (nextL - prevL);
                var t0 = array[i - 1];
                for (int j = prevL; j < nextL; j++)
                {
                    interoled[j] = t0;
                    t0 = t0 + t;
                }

                prevL = nextL;
            }

            return interoled;
        }
        #endregion

        #region segment_Visibility
        /// <summary>
        /// Shows the element while the distance lies within the range widened by 5 on each side,
        /// and hides it otherwise. Hidden keeps its layout space. It returns whether the element is
        /// visible.
        /// </summary>
        private bool SetVisible(UIElement element, double distance, double minD, double maxD)
        {
            if (distance > minD - 5 && distance < maxD + 5)
            {
                if (element.Visibility == System.Windows.Visibility.Visible)
                {
                    return true;
                }
                else
                {
                    element.Visibility = System.Windows.Visibility.Visible;
                    return true;
                }
            }
            else
            {
                if (element.Visibility != Visibility.Hidden)
                {
                    element.Visibility = System.Windows.Visibility.Hidden;
                }
                return false;
            }
        }
        #endregion

        #region Formatted Text
        private FormattedText GetFormattedText(string text)
        {
            return null;
        }
        #endregion

        #region Details
        private void details_Click(object sender, RoutedEventArgs e)
        {
            OnDetailsNeeded(e);
        }

        /// <summary>
        /// Reads as Collapsed and ignores writes while the details element does not exist yet.
        /// </summary>
        public Visibility DetailsVisibility
        {
            get
            {
                if (details == null) return System.Windows.Visibility.Collapsed;
                return details.Visibility;
            }
            set
            {
                if (details == null) return;
                details.Visibility = value;
            }
        }


        public event EventHandler DetailsNeeded;
        /// <summary>
        /// Raises DetailsNeeded when the details button is clicked, passing the click's event
        /// arguments.
        /// </summary>
        protected virtual void OnDetailsNeeded(EventArgs e)
        {
            if (DetailsNeeded != null)
            {
                DetailsNeeded(this, e);
            }
        }

        /// <summary>
        /// A size change only rebuilds the bitmap when the pixel size really differs; CheckScale
        /// decides that.
        /// </summary>
        private void root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CheckScale();
        }

        #endregion

        #region CheckScale

        /// <summary>
        /// Returns true only when an existing bitmap no longer matches the root size and has been
        /// recreated and redrawn through Render. It returns false before the first render and on
        /// any exception.
        /// </summary>
        private bool CheckScale()
        {
            try
            {
                if (_buffer == null) return false;
                var w = (int)root.ActualWidth;
                var h = (int)root.ActualHeight;
                if (_buffer.Width != w || _buffer.Height != h)
                {
                    Render();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
