/*
 * Plots gas-share samples inside a triangle with side 100, over coloured region polygons, in an
 * OxyPlot view, and keeps a region list in sync with the polygons. AppendNewData stores the
 * samples, disables the control and builds a new PlotModel on a worker task. The model is then
 * handed to the UI thread through the Dispatcher, and the control is enabled again. DuvaleDataItem
 * turns CH4/C2H4/C2H2 shares into plot coordinates. Clicking an item whose Tag is a DuvaleArea
 * highlights the polygon with the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows.Media;
using OxyPlot.Wpf;
using Point = System.Windows.Point;
using System.Threading.Tasks;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public partial class DuvaleTriangleControl : UserControl
    {
        #region [.fields.]

        private DuvaleData _data = new DuvaleData();
        /// <summary>
        /// The same DuvaleArea instances feed the list and the polygon Tags, and that shared set is
        /// what showPopup_Click relies on when it matches by Name.
        /// </summary>
        private readonly List<DuvaleArea> _areas = DuvaleArea.GetAreas();

        #endregion

        #region [.ctor().]

        public DuvaleTriangleControl()
        {
            InitializeComponent();

            list.ItemsSource = _areas;
            plot.SetCustomController();
        }

        #endregion

        #region [.private function's.]

        /// <summary>
        /// Runs on the worker task from AppendAsync and reads _areas and the current _data. It
        /// returns a new model each time and never edits the one being shown.
        /// </summary>
        public PlotModel CreateDataModelSrc()
        {
            var plotModel1 = new PlotModel() { Background = OxyColors.White };
            plotModel1.PlotAreaBackground = OxyColors.WhiteSmoke;
            plotModel1.Background = OxyColors.White;

            // The y range runs from -5 to 90. This covers the apex height of about 86.6 and the
            // bottom label placed at y = -5.
            var yAxis = new LinearAxis() { MajorGridlineStyle = LineStyle.None, MinorGridlineStyle = LineStyle.None, MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211), TextColor = OxyColors.Red, TickStyle = OxyPlot.Axes.TickStyle.Inside, Minimum = -5, Maximum = 90 };
            plotModel1.Axes.Add(yAxis);

            var xAxis = new LinearAxis() { MajorGridlineStyle = LineStyle.None, MinorGridlineStyle = LineStyle.None, MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211), Position = AxisPosition.Top, AxisTitleDistance = 0, TextColor = OxyColors.Blue, TickStyle = OxyPlot.Axes.TickStyle.Inside };
            plotModel1.Axes.Add(xAxis);

            var lineTriangle = new LineSeries() { Color = OxyColors.LightGray, };

            // The height of an equilateral triangle with side 100 is sqrt(10000 - 2500) ≈ 86.6.
            // That equals 100·cos30, the scale GetCoordinates uses for CH4.
            var height = Math.Sqrt(Math.Pow(100, 2) - Math.Pow(50, 2));

            lineTriangle.Points.Add(new DataPoint((0), (0)));
            lineTriangle.Points.Add(new DataPoint((50), (height)));
            lineTriangle.Points.Add(new DataPoint((100), (0)));
            // The point (0,0) is added again to close the outline, because a LineSeries does not
            // join its last point back to its first.
            lineTriangle.Points.Add(new DataPoint((0), (0)));

            plotModel1.Series.Add(lineTriangle);

            plotModel1.Annotations.Add(new TextAnnotation { Text = "CH4, 0% → 100%", FontSize = 18, TextColor = OxyColors.Purple, TextPosition = new DataPoint(15, 45), StrokeThickness = 0 });
            plotModel1.Annotations.Add(new TextAnnotation { Text = "C2H4, 0% → 100%", FontSize = 18, TextColor = OxyColors.Purple, TextPosition = new DataPoint(85, 45), StrokeThickness = 0 });
            plotModel1.Annotations.Add(new TextAnnotation { Text = " C2H2, 100% ← 0%", FontSize = 18, TextColor = OxyColors.Purple, TextPosition = new DataPoint(50, -5), StrokeThickness = 0 });

            foreach (var area in _areas)
            {
                // The fill uses alpha 128, so the gridless background and any overlapping edges
                // still show through. Tag links the polygon back to its area for the click
                // handler.
                var pa = new PolygonAnnotation() { Selectable = true, TextColor = OxyColors.Black, FontWeight = 2, FontSize = 18, Text = area.Name, Stroke = OxyColors.DodgerBlue, Fill = OxyColor.FromArgb(128, area.Fill.R, area.Fill.G, area.Fill.B) };
                pa.Layer = AnnotationLayer.BelowAxes;
                pa.Tag = area;
                foreach (var item in area.Points)
                    pa.Points.Add(item.ToDataPoint());

                plotModel1.Annotations.Add(pa);
            }

            var spro = new ScatterSeries() { MarkerFill = OxyColors.Red, MarkerStroke = OxyColors.Blue, MarkerType = MarkerType.Circle, MarkerSize = 4, BinSize=5 };

            // Samples use ToFinalPoint, while polygon corners use ToDataPoint, so the two can
            // differ slightly (see ConvertToFinalPoint).
            foreach (var item in _data.Items)
                spro.Points.Add(item.ToFinalPoint());

            plotModel1.Series.Add(spro);

            return plotModel1;
        }

        #endregion

        #region [.public function's.]

        /// <summary>
        /// The control stays disabled until the finally block in AppendAsync posts IsEnabled = true
        /// back to the UI thread.
        /// </summary>
        public void AppendNewData(DuvaleData data)
        {
            IsEnabled = false;
            _data = data;
            Task.Factory.StartNew(AppendAsync);
        }

        #endregion

        #region [.event's.]

        private void AppendAsync()
        {
            try
            {
                var model = CreateDataModelSrc();

                // plot.Model must be set on the UI thread, so the finished model is posted through
                // the Dispatcher rather than assigned from the task.
                Dispatcher.BeginInvoke(new Action<PlotModel>((m) =>
                {
                    try
                    {
                        plot.Model = model;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }), model);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This is queued after the model assignment at the same priority, so the plot gets
                // its model before the control is enabled again. It runs even when building the
                // model failed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsEnabled = true;
                }));
            }
        }

        /// <summary>
        /// The sender's Tag must be a DuvaleArea, or nothing happens. The selected polygon gets a
        /// red stroke 4 wide, and every other tagged polygon is reset to DodgerBlue at width 1.
        /// </summary>
        private void showPopup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var area = (sender as FrameworkElement).Tag as DuvaleArea;
                if (area != null)
                {
                    foreach (var a in plot.Model.Annotations.OfType<PolygonAnnotation>())
                    {
                        var s = a.Tag as DuvaleArea;
                        if (s != null)
                        {
                            if (s.Name == area.Name)
                            {
                                a.StrokeThickness = 4;
                                a.Stroke = OxyColors.Red;
                            }
                            else
                            {
                                a.StrokeThickness = 1;
                                a.Stroke = OxyColors.DodgerBlue;
                            }
                        }
                    }

                    area.IsOpen = true;

                    // Passing false redraws with the new strokes without re-reading series data.
                    plot.Model.InvalidatePlot(false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }

    /// <summary>
    /// Items returns the live list, so callers fill it directly before passing the object to
    /// AppendNewData.
    /// </summary>
    public class DuvaleData
    {
        private readonly List<DuvaleDataItem> _items = new List<DuvaleDataItem>();

        public List<DuvaleDataItem> Items
        {
            get
            {
                return _items;
            }
        }
    }

    public class DuvaleDataItem
    {
        private DateTime _time;
        private double _valueCH4;
        private double _valueC2H4;
        private double _valueC2H2;

        /// <summary>
        /// Rescales the three readings to percentages of their sum. For example, (1, 1, 2) gives
        /// 25, 25 and 50. If all three are zero, each share becomes NaN.
        /// </summary>
        public DuvaleDataItem(DateTime time, double valueCH4, double valueC2H4, double valueC2H2)
        {
            _time = time;

            var sum = valueCH4 + valueC2H4 + valueC2H2;

            _valueCH4 = valueCH4 / sum * 100;
            _valueC2H4 = valueC2H4 / sum * 100;
            _valueC2H2 = valueC2H2 / sum * 100;
        }

        /// <summary>
        /// Stores the values unchanged and leaves Time at its default. The region corners in
        /// DuvaleArea are built this way.
        /// </summary>
        public DuvaleDataItem(double valueCH4, double valueC2H4, double valueC2H2)
        {
            _valueCH4 = valueCH4;
            _valueC2H4 = valueC2H4;
            _valueC2H2 = valueC2H2;
        }

        public DateTime Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = value;
            }
        }

        public double ValueCH4
        {
            get
            {
                return _valueCH4;
            }
            set
            {
                _valueCH4 = value;
            }
        }

        public double ValueC2H4
        {
            get
            {
                return _valueC2H4;
            }
            set
            {
                _valueC2H4 = value;
            }
        }

        public double ValueC2H2
        {
            get
            {
                return _valueC2H2;
            }
            set
            {
                _valueC2H2 = value;
            }
        }

        private static double height = Math.Sqrt(Math.Pow(100, 2) - Math.Pow(50, 2));

        /// <summary>
        /// cos30 ≈ 0.866 turns a CH4 share into height, so CH4 = 100 reaches the apex at about
        /// 86.6.
        /// </summary>
        private static readonly double cos30 = Math.Cos(DegreeToRadian(30));

        private static double DegreeToRadian(double angle)
        {
            return Math.PI * angle / (180.0);
        }

        /// <summary>
        /// Only ch4 and c2h4 are read. c2h2 follows from them, because the shares sum to 100. For
        /// example, (98, 2, 0) gives x = 2 + 49 = 51 and y ≈ 84.87.
        /// </summary>
        public static DataPoint ConvertToDataPoint(double ch4, double c2h4, double c2h2)
        {
            double x; double y;

            GetCoordinates(ch4, c2h4, out x, out y);

            return new DataPoint(x, y);
        }

        /// <summary>
        /// Rotates the point about centerPoint and truncates each coordinate toward zero with the
        /// int cast. For example, (0,0) rotated 60° about (100,0) gives (50, -86.6), which becomes
        /// (50, -86).
        /// </summary>
        private static Point RotatePoint(Point pointToRotate, Point centerPoint, double angleInDegrees)
        {
            double angleInRadians = angleInDegrees * (Math.PI / 180.0);
            double cosTheta = Math.Cos(angleInRadians);
            double sinTheta = Math.Sin(angleInRadians);

            return new Point
            {
                X =
                    (int)(
                     (cosTheta * (pointToRotate.X - centerPoint.X) -
                     sinTheta * (pointToRotate.Y - centerPoint.Y) + centerPoint.X)),
                Y =
                    (int)(
                     (sinTheta * (pointToRotate.X - centerPoint.X) +
                     cosTheta * (pointToRotate.Y - centerPoint.Y) + centerPoint.Y))
            };
        }

        /// <summary>
        /// Averages three placements of the same sample. Each one treats a different gas as the
        /// height share, and two of them are mapped back into the main frame. They agree except for
        /// the truncation in RotatePoint. For example, CH4 = 100 gives x = 50 and y = (86.60 + 86 +
        /// 86.60) / 3 ≈ 86.40, while ToDataPoint gives 86.60.
        /// </summary>
        public static ScatterPoint ConvertToFinalPoint(double ch4, double c2h4, double c2h2)
        {
            double xa;
            double ya;

            GetCoordinates(ch4, c2h4, out xa, out ya);

            double c2h2do = c2h2;
            double c2h4do = c2h4;

            double x1; double y1;

            GetCoordinates(c2h2do, c2h4do, out x1, out y1);

            // Rotating 60° about the C2H4 corner at (100,0) and then flipping y moves the
            // C2H2-as-height frame onto the main one. For example, C2H2 = 100 first maps to (50,
            // 86.6), which rotates to (0,0), the C2H2 corner.
            var result = RotatePoint(new Point(x1, y1), new Point(100, 0), 60);

            x1 = result.X;
            y1 = -result.Y;

            double xb; double yb;

            GetCoordinates(ch4, c2h2, out xb, out yb);

            // With C2H2 on the base axis, the x direction is reversed, and 100 - xb mirrors it
            // back. For example, C2H2 = 100 gives xb = 100, which becomes 0.
            xb = 100 - xb;

            return new ScatterPoint((xa + x1 + xb) / 3.0, (ya + y1 + yb) / 3.0);
        }

        /// <summary>
        /// x is the share placed toward the apex and y is the share placed toward the right corner
        /// (100,0). Zero for both gives the left corner (0,0).
        /// </summary>
        public static void GetCoordinates(double x, double y, out double rx, out double ry)
        {
            ry = 0 + (x * cos30);
            rx = 0 + (y + (x * .5));
        }

        public DataPoint ToDataPoint()
        {
            return ConvertToDataPoint(_valueCH4, _valueC2H4, _valueC2H2);
        }

        public ScatterPoint ToFinalPoint()
        {
            return ConvertToFinalPoint(_valueCH4, _valueC2H4, _valueC2H2);
        }
    }
}
