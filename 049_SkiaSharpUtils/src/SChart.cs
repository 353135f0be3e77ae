/*
 * Renders the series to a base64 PNG. Draw pools all points for one shared x range and groups
 * series by AxisKey, so each group gets one y range from GetRange and its own min and max labels
 * in a column left of the plot. It then draws each series with DrawSeries, then the x labels and
 * the legend. Points map linearly from these ranges into the plot rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace SkiaSharpUtils
{
    /// <summary>
    /// A line chart over x (time in ticks or plain numbers) drawn to a PNG: one y axis per AxisKey on the left,
    /// the x range at the bottom and, when LegendVisible, the series titles on top.
    /// </summary>
    public class SChart
    {
        public int FontSize { get; set; } = 12;
        public bool LegendVisible { get; set; }
        public List<SChartSeries> Series { get; } = new List<SChartSeries>();

        public string DrawAsBase64String(int width, int height)
        {
            // Bitmap sides are clamped to at least 1 pixel, while Draw still lays out with the
            // requested width and height.
            using (var bitmap = new SKBitmap(Math.Max(width, 1), Math.Max(height, 1)))
            using (var canvas = new SKCanvas(bitmap))
            {
                Draw(canvas, width, height);
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return Convert.ToBase64String(data.ToArray());
                }
            }
        }

        private void Draw(SKCanvas canvas, int width, int height)
        {
            canvas.Clear(SKColors.White);
            using (var text = new SKPaint { Color = SKColors.Black, TextSize = FontSize, IsAntialias = true })
            using (var grid = new SKPaint { Color = SKColors.LightGray, StrokeWidth = 1, Style = SKPaintStyle.Stroke })
            {
                var points = Series.SelectMany(s => s.Points).ToArray();
                // With no points at all, the image stays plain white, with no frame or labels.
                if (points.Length == 0)
                    return;
                double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
                // If all x values are equal, the span becomes 1, so the x mapping in DrawSeries
                // never divides by zero.
                if (maxX <= minX)
                    maxX = minX + 1;

                var axes = Series.GroupBy(s => s.AxisKey).ToArray();
                // Each y axis takes a column 4*FontSize wide at the left. With FontSize 12 and two
                // axis keys, the plot starts at x = 96. A visible legend doubles the top margin.
                float left = (FontSize * 4) * axes.Length, top = LegendVisible ? FontSize * 2 : FontSize, bottom = FontSize * 2, right = FontSize;
                var area = new SKRect(left, top, width - right, height - bottom);
                canvas.DrawRect(area, grid);

                for (int a = 0; a < axes.Length; a++)
                {
                    GetRange(axes[a], out double minY, out double maxY);
                    // Axis a right-aligns its labels at left - a*4*FontSize - 2, so the first
                    // group sits next to the plot and later groups sit further left.
                    float ax = left - a * FontSize * 4 - 2;
                    canvas.DrawText(Format(maxY), ax - text.MeasureText(Format(maxY)), area.Top + FontSize, text);
                    canvas.DrawText(Format(minY), ax - text.MeasureText(Format(minY)), area.Bottom, text);
                    foreach (var s in axes[a])
                    {
                        DrawSeries(canvas, s, area, minX, maxX, minY, maxY);
                    }
                }

                canvas.DrawText(FormatX(minX), area.Left, height - FontSize / 2f, text);
                canvas.DrawText(FormatX(maxX), area.Right - text.MeasureText(FormatX(maxX)), height - FontSize / 2f, text);

                if (LegendVisible)
                {
                    float x = area.Left;
                    foreach (var s in Series.Where(s => !string.IsNullOrEmpty(s.Title)))
                    {
                        using (var mark = new SKPaint { Color = s.Color, StrokeWidth = 3 })
                            canvas.DrawLine(x, FontSize, x + FontSize, FontSize, mark);
                        canvas.DrawText(s.Title, x + FontSize * 1.5f, FontSize * 1.4f, text);
                        x += FontSize * 3 + text.MeasureText(s.Title);
                    }
                }
            }
        }

        private static void GetRange(IEnumerable<SChartSeries> series, out double minY, out double maxY)
        {
            // The first series in the group whose MaxY exceeds MinY fixes the range for the whole
            // group. The default 0/0 does not count.
            var fixedRange = series.FirstOrDefault(s => s.MaxY > s.MinY);
            if (fixedRange != null)
            {
                minY = fixedRange.MinY;
                maxY = fixedRange.MaxY;
                return;
            }
            // Values include AxisOffset, matching where DrawSeries places the points.
            var ys = series.SelectMany(s => s.Points.Select(p => p.Y + s.AxisOffset)).ToArray();
            minY = ys.Length > 0 ? ys.Min() : 0;
            maxY = ys.Length > 0 ? ys.Max() : 1;
            double least = series.Select(s => s.StaticRange ?? 0).DefaultIfEmpty(0).Max();
            // Example: data 10..12 with StaticRange 10 gives mid 11 and a range of 6..16.
            if (maxY - minY < least)
            {
                double mid = (maxY + minY) / 2;
                minY = mid - least / 2;
                maxY = mid + least / 2;
            }
            // A flat group with no least span, such as all values 5, becomes 4.5..5.5, so the y
            // mapping never divides by zero.
            if (maxY <= minY)
            {
                minY -= 0.5;
                maxY += 0.5;
            }
        }

        private static void DrawSeries(SKCanvas canvas, SChartSeries s, SKRect area, double minX, double maxX, double minY, double maxY)
        {
            var path = new SKPath();
            bool first = true;
            float lastY = 0;
            // Points are sorted by x, so the insertion order does not matter.
            foreach (var p in s.Points.OrderBy(p => p.X))
            {
                float x = (float)(area.Left + (p.X - minX) / (maxX - minX) * area.Width);
                float y = (float)(area.Bottom - (p.Y + s.AxisOffset - minY) / (maxY - minY) * area.Height);
                if (first)
                    path.MoveTo(x, y);
                else
                {
                    // In step mode, each point first moves horizontally at the previous y and then
                    // vertically, which draws a staircase.
                    if (s.StepChange)
                        path.LineTo(x, lastY);
                    path.LineTo(x, y);
                }
                first = false;
                lastY = y;
            }
            if (s.Fill != null && !first)
            {
                // The fill closes the line down to the plot's bottom edge at half opacity. It is
                // drawn before the line, so the line stays on top.
                var fill = new SKPath(path);
                fill.LineTo(path.LastPoint.X, area.Bottom);
                fill.LineTo(path.Points[0].X, area.Bottom);
                fill.Close();
                using (var paint = new SKPaint { Color = s.Fill.Value.WithAlpha(128), Style = SKPaintStyle.Fill, IsAntialias = true })
                    canvas.DrawPath(fill, paint);
            }
            using (var paint = new SKPaint { Color = s.Color, StrokeWidth = (float)s.Thickness, Style = SKPaintStyle.Stroke, IsAntialias = true })
                canvas.DrawPath(path, paint);
        }

        private static string Format(double value)
        {
            // Magnitudes of 100 or more print as whole numbers, smaller ones with up to two
            // decimals: 123.4 prints as 123, 1.234 as 1.23.
            return Math.Abs(value) >= 100 ? Math.Round(value).ToString() : Math.Round(value, 2).ToString();
        }

        /// <summary>
        /// x values in the range of DateTime ticks print as dates.
        /// </summary>
        private static string FormatX(double x)
        {
            // Values above the tick count of year 1901 print as dates in the current culture's "g"
            // format; smaller values, such as plain indices, print as numbers.
            if (x > DateTime.MinValue.AddYears(1900).Ticks && x < DateTime.MaxValue.Ticks)
                return new DateTime((long)x).ToString("g");
            return Format(x);
        }
    }
}
