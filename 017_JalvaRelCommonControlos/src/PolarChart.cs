using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// A polar diagram: points at their angle (degrees, counterclockwise from the right) and value,
    /// with the warning and alarm levels as circles; a point is green, orange at the warning level, red
    /// at the alarm level. The scale runs to MaxValue, or else to the largest point or the alarm level.
    /// </summary>
    public class PolarChart : FrameworkElement
    {
        private const double Edge = 20;

        /// <summary>The caption of the angle.</summary>
        public string Angle { get; set; }

        /// <summary>The caption of the value (the radius).</summary>
        public string Radius { get; set; }

        public IEnumerable<PolarChartPoint> ItemsSource { get; set; }

        public double WarningLevel { get; set; }

        public double AlarmLevel { get; set; }

        public double? MaxValue { get; set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var radius = Math.Min(ActualWidth, ActualHeight) / 2 - Edge;
            if (radius <= 0)
            {
                return;
            }
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var points = ItemsSource?.ToArray() ?? new PolarChartPoint[0];
            var max = MaxValue ?? points.Select(p => p.Value).Concat(new[] { AlarmLevel }).Max();
            if (max <= 0)
            {
                max = 1;
            }
            var grid = new Pen(Brushes.LightGray, 1);
            for (int i = 1; i <= 4; i++)
            {
                drawingContext.DrawEllipse(null, grid, center, radius * i / 4, radius * i / 4);
            }
            for (int angle = 0; angle < 360; angle += 30)
            {
                drawingContext.DrawLine(grid, center, At(center, radius, angle));
            }
            DrawLevel(drawingContext, center, radius * WarningLevel / max, Brushes.Orange);
            DrawLevel(drawingContext, center, radius * AlarmLevel / max, Brushes.Red);
            foreach (var point in points)
            {
                var brush = point.Value >= AlarmLevel ? Brushes.Red : point.Value >= WarningLevel ? Brushes.Orange : Brushes.Green;
                drawingContext.DrawEllipse(brush, null, At(center, radius * Math.Min(point.Value, max) / max, point.Angle), 3, 3);
            }
            drawingContext.DrawText(Text($"{Radius}: 0 … {max:G4}"), new Point(0, 0));
            drawingContext.DrawText(Text($"{Angle}, °"), new Point(center.X + radius, center.Y));
        }

        private static void DrawLevel(DrawingContext drawingContext, Point center, double radius, Brush brush)
        {
            if (radius > 0)
            {
                drawingContext.DrawEllipse(null, new Pen(brush, 1), center, radius, radius);
            }
        }

        private static Point At(Point center, double radius, double degrees)
        {
            var angle = degrees * Math.PI / 180;
            return new Point(center.X + radius * Math.Cos(angle), center.Y - radius * Math.Sin(angle));
        }

        private FormattedText Text(string text)
        {
            return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
