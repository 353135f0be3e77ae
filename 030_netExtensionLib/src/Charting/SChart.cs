/*
 * Renders a set of data series into a line chart image, with x values read as DateTime ticks, and
 * returns it as a Bitmap or a base64 PNG string. Draw groups series by AxisKey and gives each
 * group a padded, rounded y range. It writes that range and the label width back into every series
 * of the group, then draws gridlines, series lines or fills, y labels per axis, rotated time
 * labels and an optional legend. Series keep those written ranges, so each Draw call recomputes
 * them before plotting. Off Windows, the settings and points are copied into the SkiaSharp-based
 * chart types, which do the drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace netExtensionLib.Charting
{
    public class SChart
    {
        private bool _legendVisible;

        public List<SChartSeries> Series => _series;

        public int FontSize { get => _fontSize; set => _fontSize = value; }

        /// <summary>
        /// Assigns colors from the fixed palette in series order and wraps after the seventh, so
        /// the eighth series gets red again like the first.
        /// </summary>
        public void SetAutoColor()
        {
            int c = 0;
            foreach (SChartSeries s in _series)
            {
                s.Color = colors[c];
                c++;
                if (c >= colors.Length) { c = 0; }
            }
        }
        /// <summary>
        /// Scans all points of the given series; with no points the minimums stay at
        /// double.MaxValue and the maximums at double.MinValue, but Draw only passes groups whose
        /// series have more than one point.
        /// </summary>
        static void GetMinMax(IEnumerable<SChartSeries> series, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;
            foreach (ISPoint p in series.SelectMany(s => s.Points))
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
        }

        /// <summary>
        /// Picks the decimal places by magnitude so labels stay short: 123.4 gives 123, 12.34 gives
        /// 12.3 and 0.0456 gives 0.046; ToString uses the current culture.
        /// </summary>
        public string FormatValue(double value)
        {
            double v = Math.Abs(value);
            if (v > 100) { return Math.Round(value).ToString(); }
            if (v > 10) { return Math.Round(value, 1).ToString(); }
            if (v > 1) { return Math.Round(value, 2).ToString(); }
            if (v > 0.1) { return Math.Round(value, 2).ToString(); }
            if (v > 0.01) { return Math.Round(value, 3).ToString(); }
            if (v > 0.001) { return Math.Round(value, 4).ToString(); }
            return Math.Round(value, 6).ToString();
        }

        /// <summary>
        /// On Windows it draws with System.Drawing and encodes PNG; the bitmap is disposed only
        /// after Save has written into the stream. Elsewhere it returns the SkiaSharp rendering.
        /// </summary>
        public string DrawAsBase64String(int bx, int by)
        {
            string result;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (Bitmap bitmap = Draw(bx, by))
                    { bitmap.Save(stream, ImageFormat.Png); }
                    result = Convert.ToBase64String(stream.ToArray());
                }
            }
            else
            {
                return DrawAsBase64StringSKIA(bx, by);
            }
            return result;
        }

        /// <summary>
        /// Copies the chart settings, the per-series settings and every point into the SkiaSharp
        /// types, converting System.Drawing colors channel by channel including alpha, and leaves
        /// the drawing to that chart.
        /// </summary>
        public string DrawAsBase64StringSKIA(int bx, int by)
        {
            SkiaSharpUtils.SChart chart = new SkiaSharpUtils.SChart
            {
                FontSize = FontSize,
                LegendVisible = LegendVisible
            };
            foreach (SChartSeries s in Series)
            {
                // A null Fill stays null, so the SkiaSharp series gets no fill either.
                SkiaSharp.SKColor? fill = default;
                if (s.Fill != null)
                {
                    fill = new SkiaSharp.SKColor(s.Fill.Value.R, s.Fill.Value.G, s.Fill.Value.B, s.Fill.Value.A);
                }
                SkiaSharpUtils.SChartSeries series = new SkiaSharpUtils.SChartSeries()
                {
                    AxisKey = s.AxisKey,
                    AxisOffset = s.AxisOffset,
                    Color = new SkiaSharp.SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A),
                    Fill = fill,
                    MaxY = s.MaxY,
                    MinY = s.MinY,
                    StaticRange = s.StaticRange,
                    StepChange = s.StepChange,
                    Thickness = s.Thickness,
                    Title = s.Title
                };
                chart.Series.Add(series);
                foreach (ISPoint p in s.Points)
                {
                    series.Points.Add(new SkiaSharpUtils.SDoublePoint(p.X, p.Y));
                }    
            }
            return chart.DrawAsBase64String(bx, by);
        }
        public bool LegendVisible { get => _legendVisible; set => _legendVisible = value; }

        /// <summary>
        /// bx and by cover the plot plus its labels. The bitmap gets a margin of 1.5 and 1 marker
        /// sizes, where marker is 1.7 times the font size, so at the default size 12 a 400 by 300
        /// request yields a 430 by 320 bitmap. With a legend, a taller bitmap is returned and the
        /// first one is disposed; the caller owns whichever comes back.
        /// </summary>
        public Bitmap Draw(int bx, int by)
        {
            Font smallFont = new Font("Segoe UI", _fontSize);
            double marker = FontSize * 1.7;
            Bitmap bitmap = new Bitmap(bx + (int)(marker * 1.5), by + (int)marker);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Starts from an opaque white background, so the image has no transparent areas.
                graphics.FillRectangle(Brushes.White, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                Pen scalePen = new Pen(Color.Gray);
                double minX = double.MaxValue, maxX = double.MinValue;
                double dx = 0;
                double axisHeigth = 0;
                int ax = 0;
                // Makes one pass per y axis: only series with at least two points take part,
                // grouped by AxisKey, and ax counts the axes found.
                foreach (IGrouping<int, SChartSeries> axis in _series.Where(s => s.Points.Count > 1).GroupBy(s => s.AxisKey))
                {
                    ax++;
                    GetMinMax(axis, out double min, out double max, out double minY, out double maxY);
                    minX = Math.Min(minX, min);
                    maxX = Math.Max(maxX, max);
                    // Pads the top by 7.5 percent of the range. Negative minimums are padded down
                    // too. Otherwise the bottom drops to zero, or, if any series of the axis has a
                    // StaticRange, to minY reduced by the largest such fraction.
                    double d = Math.Abs(maxY - minY) * .075;
                    maxY += d;
                    if (minY < 0)
                    {
                        minY -= d;
                    }
                    else if (axis.Any(a => a.StaticRange != null))
                    {
                        // For minY 20, maxY 40 and StaticRange 0.5: d is 1.5 and maxY becomes
                        // 41.5, while minY becomes 20 minus 10, which is 10. After rounding to 42
                        // and 10, the range of 32 is stepped up to 40, so maxY ends at 50.
                        double sr = axis.Where(a => a.StaticRange != null).Max(a => a.StaticRange.Value);
                        minY -= minY * sr;
                    }
                    else if (minY > 0) { minY = 0; }
                    // Ranges wider than 5 are rounded to whole numbers; Math.Round uses banker's
                    // rounding, so 41.5 becomes 42 and 107.5 becomes 108.
                    if (Math.Abs(maxY - minY) > 5) { maxY = Math.Round(maxY); minY = Math.Round(minY); }
                    double dv = Math.Abs(maxY);
                    // Raises maxY one unit at a time, for at most 100 steps, until the range is a
                    // multiple of 50, or of 10 for tops from 10 up to 50, giving round gridline
                    // steps. For example, data from 0 to 100 pads to 0 to 107.5, rounds to 108 and
                    // climbs to 150. Tops below 10 are left as they are.
                    if (dv >= 50)
                    {
                        for (int i = 0; i < 100; i++)
                        {
                            if (Math.Round(Math.Abs(maxY - minY)) % 50 == 0) { break; }
                            maxY++;
                        }
                    }
                    else if (dv >= 10)
                    {
                        for (int i = 0; i < 100; i++)
                        {
                            if (Math.Round(Math.Abs(maxY - minY)) % 10 == 0) { break; }
                            maxY++;
                        }
                    }
                    float fH = 0, fW = 0;
                    // Measures the labels at the eight inner ninths of the range to find the
                    // widest and tallest one, which sizes this axis's label column.
                    for (double i = 1; i <= 8; i++)
                    {
                        SizeF f = graphics.MeasureString(FormatValue(DoubleTools.Scale(i, 0, 9, minY, maxY)), smallFont);
                        fH = Math.Max(fH, f.Height);
                        fW = Math.Max(fW, f.Width);
                    }
                    // Writes the computed range and label width into every series of the group;
                    // the plotting and the y-label pass below read them back from there.
                    foreach (SChartSeries s in axis)
                    {
                        s.MinY = minY;
                        s.MaxY = maxY;
                        s.AxisOffset = fW;
                    }
                    // Label columns sit side by side, so their widths add up; the height kept is
                    // that of the last axis measured.
                    dx += fW;
                    axisHeigth = fH;
                }
                // With no drawable series, both ends become tick 0, which gives a zero span and
                // suppresses the time labels later.
                if (ax == 0) { minX = 0; maxX = 0; }
                DateTime dt1 = new DateTime((long)minX), dt2 = new DateTime((long)maxX);
                // Spans over a week are widened by one day on each side and cut to midnight, so
                // the time axis starts and ends on whole days.
                if ((dt2 - dt1).TotalDays > 7)
                {
                    dt1 = new DateTime((long)minX).Subtract(TimeSpan.FromDays(1));
                    dt2 = new DateTime((long)maxX).Add(TimeSpan.FromDays(1));
                    dt1 = new DateTime(dt1.Year, dt1.Month, dt1.Day);
                    dt2 = new DateTime(dt2.Year, dt2.Month, dt2.Day);
                }
                minX = dt1.Ticks;
                maxX = dt2.Ticks;
                // Adds 10 percent spacing to the total label width. xo is then the left offset of
                // the plot area and yo the strip reserved below it, while x and y are the plot
                // area's width and height.
                dx += dx * 0.1;
                SizeF size = new SizeF((float)dx, (float)axisHeigth);
                int xo = (int)size.Width, yo = (int)size.Height;
                int x = bx - xo;
                int y = by - yo;
                // Draws eight vertical and eight horizontal gridlines at the inner ninths; the
                // outer edges come from the frame drawn later.
                for (double i = 1; i < 9; i++)
                {
                    float f = (float)DoubleTools.Scale(i, 0, 9, 0, x) + xo;
                    graphics.DrawLine(scalePen, f, 1, f, y);
                    f = (float)DoubleTools.Scale(i, 0, 9, 0, y);
                    graphics.DrawLine(scalePen, xo, f, (float)x + xo, f);
                }
                // Each series is scaled with its own axis range. Series that yield fewer than two
                // screen points are skipped, including those left out of the axis pass.
                foreach (SChartSeries s in _series)
                {
                    List<PointF> pts = s.Scale(minX, maxX, s.MinY, s.MaxY, x, y, xo, yo);
                    if (pts.Count < 2) { continue; }
                    // Step mode is applied to the screen points, before any fill is built.
                    if (s.StepChange) { pts = SetStepChange(pts); }
                    // The fill polygon is closed down to the bottom edge of the plot at the first
                    // and last x and painted with the half-transparent TFill brush. The line is
                    // then drawn on top from the unclosed points in dpts.
                    if (s.Fill != null)
                    {
                        var dpts = pts.ToArray();
                        pts.Insert(0, new PointF(dpts[0].X, y));
                        pts.Add(new PointF(dpts[dpts.Length - 1].X, y));
                        graphics.FillPolygon(s.TFill, pts.ToArray());
                        graphics.DrawLines(new Pen(s.Color, (float)s.Thickness), dpts);
                    }
                    else
                    {
                        graphics.DrawLines(new Pen(s.Color, (float)s.Thickness), pts.ToArray());
                    }
                }
                // Frames the plot, then paints white below it, so anything drawn past the bottom
                // edge is covered before the time labels go there.
                graphics.DrawRectangle(scalePen, new Rectangle(xo, 1, x, y - 1));
                graphics.FillRectangle(Brushes.White, new Rectangle(0, y, bitmap.Width, yo * 2));
                double dxs = 0;
                // A second pass over the same grouping, in the same order, draws each axis's nine
                // labels in its own column, moving right by that axis's AxisOffset.
                foreach (IGrouping<int, SChartSeries> axis in _series.Where(s => s.Points.Count > 1).GroupBy(s => s.AxisKey))
                {
                    SChartSeries first = axis.FirstOrDefault();
                    if (first != null)
                    {
                        Brush tbrush = Brushes.DarkBlue;
                        // Labels are colored only when the legend is shown and more than one axis
                        // exists, so the color links each column to its series; otherwise they are
                        // dark blue.
                        if (LegendVisible && ax > 1)
                        {
                            tbrush = new SolidBrush(first.Color);
                        }
                        for (double i = 0; i < 9; i++)
                        {
                            // Values and positions both use ninths, so each label shows the value
                            // plotted at its gridline.
                            float f = y - (float)DoubleTools.Scale(i, 0, 9, 0, y) - size.Height / 2;
                            double v = DoubleTools.Scale(i, 0, 9, first.MinY, first.MaxY);
                            graphics.DrawString(FormatValue(v), smallFont, tbrush, new PointF((float)dxs, f));
                        }
                        dxs += first.AxisOffset;
                    }
                }
                DateTime tstart = new DateTime((long)minX), tend = new DateTime((long)maxX);
                TimeSpan span = tend - tstart;
                // Skipped for a zero span, as when no series was drawable; otherwise nine labels
                // are placed at the ninths of the time range, each rotated 15 degrees just under
                // the plot.
                if (span.TotalSeconds > 0)
                {
                    for (double i = 0; i < 9; i++)
                    {
                        float f = (float)DoubleTools.Scale(i, 0, 9, xo, xo + x);
                        string t = GetText(span, new DateTime((long)DoubleTools.Scale(i, 0, 9, tstart.Ticks, tend.Ticks)));
                        DrawRotatedText(graphics, f, y + 5, 15, t, smallFont, Brushes.DarkBlue);
                    }
                }
                // The legend needs at least one titled series; without one, the chart bitmap is
                // returned as it is.
                if (LegendVisible)
                {
                    if (Series.Any(s=>!string.IsNullOrEmpty(s.Title)))
                    {
                        // The first pass only estimates the legend height: it starts at one text
                        // line and adds a line for each title whose running x position exceeds the
                        // bitmap width.
                        SizeF size1 = graphics.MeasureString("A", smallFont);
                        float titleH = size1.Height;
                        float tpos = 0;
                        float ty = 0;
                        foreach (SChartSeries series in Series.Where(s => !string.IsNullOrEmpty(s.Title)))
                        {
                            size1 = graphics.MeasureString(series.Title, smallFont);
                            float tx = tpos + 10 + 5 + size1.Width;
                            if (tx > bitmap.Width)
                            {
                                titleH += size1.Height + 2.5f;
                                tpos = tx;
                            }
                            else
                            {
                                tpos = tx;
                            }
                        }
                        // A new bitmap, taller by the legend height, takes the legend at the top
                        // and the chart below it, drawn at titleH.
                        Bitmap tbitmap = new Bitmap(bitmap.Width, bitmap.Height + (int)(titleH + 2.5f));
                        using (Graphics tgraphics = Graphics.FromImage(tbitmap))
                        {
                            tgraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            tgraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            tgraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            tgraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                            tgraphics.FillRectangle(Brushes.White, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                            ty = 0;
                            tpos = 0;
                            // Each title gets a 10-pixel dot in its series color, with the text 15
                            // pixels right of the dot's left edge; a title whose end position
                            // passes the bitmap width starts a new line at the left.
                            foreach (SChartSeries series in Series.Where(s => !string.IsNullOrEmpty(s.Title)))
                            {
                                size1 = graphics.MeasureString(series.Title, smallFont);
                                float tx = tpos + 10 + 2.5f + size1.Width + xo;
                                if (tx > bitmap.Width)
                                {
                                    tpos = 0;
                                    ty += size1.Height + 2.5f;
                                    tgraphics.FillEllipse(new SolidBrush(series.Color), tpos, size1.Height / 2 - 5 + ty, 10, 10);
                                    tgraphics.DrawString(series.Title, smallFont, Brushes.DarkBlue, new PointF(15 + tpos, ty));
                                    tpos = tx;
                                }
                                else
                                {
                                    tgraphics.FillEllipse(new SolidBrush(series.Color), tpos, size1.Height / 2 - 5 + ty, 10, 10);
                                    tgraphics.DrawString(series.Title, smallFont, Brushes.DarkBlue, new PointF(15 + tpos, ty));
                                    tpos = tx;
                                }
                            }
                            tgraphics.DrawImage(bitmap, 0, titleH);
                        }
                        bitmap.Dispose();
                        return tbitmap;
                    }
                }
                return bitmap;
            }
        }
        /// <summary>
        /// Palette cycled by SetAutoColor.
        /// </summary>
        private static readonly System.Drawing.Color[] colors = new System.Drawing.Color[] { System.Drawing.Color.Red,
            System.Drawing.Color.Green, System.Drawing.Color.Blue, System.Drawing.Color.Tomato,
            System.Drawing.Color.DodgerBlue, System.Drawing.Color.Violet, System.Drawing.Color.Orange };
        /// <summary>
        /// Turns a polyline into steps: before each point after the first, it inserts a corner at
        /// that point's x and the previous y, so (0,5),(10,8) becomes (0,5),(10,5),(10,8).
        /// </summary>
        private List<PointF> SetStepChange(List<PointF> points)
        {
            List<PointF> pts = new List<PointF>();
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0)
                {
                    pts.Add(new PointF(points[i].X, points[i - 1].Y));
                }
                pts.Add(points[i]);
            }
            return pts;
        }

        private readonly List<SChartSeries> _series = new List<SChartSeries>();
        private int _fontSize = 12;

        /// <summary>
        /// Translating to (x, y), rotating and translating back turns the text about (x, y), and
        /// the text is centered vertically on y. ResetTransform then clears every transform on g,
        /// including any set before the call.
        /// </summary>
        public void DrawRotatedText(Graphics g, float x, float y, float angle,
        string text, Font font, Brush brush)
        {
            g.TranslateTransform(x, y);
            g.RotateTransform(angle);

            // Translate back to draw at adjusted corner 'origin'.
            g.TranslateTransform(-x, -y);
            SizeF size = g.MeasureString(text, font);
            g.DrawString(text, font, brush, new PointF(x, y - (float)size.Height / 2));
            g.ResetTransform();
        }
        /// <summary>
        /// Spans under a week label with date and time; longer spans show the date only, both in
        /// the current culture's short formats.
        /// </summary>
        static string GetText(TimeSpan span, DateTime time)
        {
            if (span.TotalDays < 7)
            {
                return $"{time.ToShortDateString()} {time.ToShortTimeString()}";
            }
            return time.ToShortDateString();
        }
    }
}
