using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// A line chart for live trends, fed from any thread: each AppendData hands the whole series, which
    /// replaces the one drawn; Drawer holds the scale.
    /// </summary>
    public class RapidChart : FrameworkElement
    {
        private readonly object _lock = new object();
        private Point[] _points = new Point[0];

        public RapidChartDrawer Drawer { get; } = new RapidChartDrawer();

        public double? Minimum
        {
            get => Drawer.Minimum;
            set => Drawer.Minimum = value;
        }

        public double? Maximum
        {
            get => Drawer.Maximum;
            set => Drawer.Maximum = value;
        }

        /// <summary>
        /// Takes the series (X, Y) and fits the scale at once, so the Drawer's range is read right after;
        /// the redraw is queued on the chart's dispatcher.
        /// </summary>
        public void AppendData(IEnumerable<Point> points)
        {
            var copy = points.ToArray();
            lock (_lock)
            {
                _points = copy;
                Drawer.Fit(copy);
            }
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            lock (_lock)
            {
                if (_points.Length < 2 || ActualWidth <= 0 || ActualHeight <= 0)
                {
                    return;
                }
                var spanX = Drawer.MaxX - Drawer.MinX;
                var spanY = Drawer.MaxY - Drawer.MinY;
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    var mapped = _points.Select(p => new Point(
                        spanX > 0 ? (p.X - Drawer.MinX) / spanX * ActualWidth : ActualWidth / 2,
                        ActualHeight - (Math.Min(Math.Max(p.Y, Drawer.MinY), Drawer.MaxY) - Drawer.MinY) / spanY * ActualHeight)).ToList();
                    context.BeginFigure(mapped[0], false, false);
                    context.PolyLineTo(mapped.Skip(1).ToList(), true, false);
                }
                drawingContext.DrawGeometry(null, new Pen(Brushes.SteelBlue, 1), geometry);
            }
        }
    }
}
