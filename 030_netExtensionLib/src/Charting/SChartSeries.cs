/*
 * Holds one chart series: its points, its drawing style, and the y range and label width that
 * SChart.Draw assigns per axis. It also maps its points to pixel coordinates for plotting.
 */
using SkiaSharp;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace netExtensionLib.Charting
{
    public class SChartSeries
    {
        private bool _stepChange;
        private double? _staticRange;
        private Color _color = Color.Blue;
        private string _title;
        private Color? _fill;
        /// <summary>
        /// Series with an equal AxisKey share one y axis; all default to -1, so by default every
        /// series uses the same axis.
        /// </summary>
        private int _axisKey = -1;
        private double _axisOffset;
        private double _thickness = 2;
        private double _min, _max;
        private readonly List<ISPoint> _points = new List<ISPoint>();

        public bool StepChange { get => _stepChange; set => _stepChange = value; }

        public double? StaticRange { get => _staticRange; set => _staticRange = value; }

        public Color Color { get => _color; set => _color = value; }

        public string Title { get => _title; set => _title = value; }

        public Color? Fill { get => _fill; set => _fill = value; }

        /// <summary>
        /// Returns a new brush on each read, using the fill color at alpha 128 so lines and
        /// gridlines show through; without a fill it returns a transparent brush.
        /// </summary>
        public Brush TFill { get { if (_fill != null) { return new SolidBrush(Color.FromArgb(128, _fill.Value)); } else { return Brushes.Transparent; } } }

        public int AxisKey { get => _axisKey; set => _axisKey = value; }

        public double AxisOffset { get => _axisOffset; set => _axisOffset = value; }

        public double MinY { get => _min; set => _min = value; }

        public double MaxY { get => _max; set => _max = value; }

        public double Thickness { get => _thickness; set => _thickness = value; }

        public List<ISPoint> Points => _points;

        /// <summary>
        /// Sorts points by X, maps them into a width by height area and flips y so larger values
        /// sit higher. A point is kept only when it lies at least one pixel right of the last kept
        /// point, or at least one pixel above it in value; the first point is always kept.
        /// </summary>
        public List<PointF> Scale(double minX, double maxX, double minY, double maxY, int width, int height, int xo, int yo)
        {
            double dx = double.MinValue, dy = double.MinValue;
            List<PointF> pts = new List<PointF>();
            foreach (ISPoint p in _points.OrderBy(p => p.X))
            {
                double dxn = p.X.Scale(minX, maxX, 0, width);
                double dyn = p.Y.Scale(minY, maxY, 0, height);
                if (dxn - dx >= 1 || dyn - dy >= 1)
                {
                    pts.Add(new PointF((float)(dxn + xo), (float)(height - dyn) - 1));
                    dx = dxn;
                    dy = dyn;
                }
            }
            return pts;
        }
    }
}
