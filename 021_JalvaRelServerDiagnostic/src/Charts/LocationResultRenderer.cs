/*
 * Draws a motor location result as two bitmaps, a front view in the X/Y plane and a side view in
 * the Z/Y plane, and joins them side by side. Each view takes the stator centre from the mean
 * position of the checked sensors and draws the stator outline. It then bins every result point
 * into a grid, counts hits per cell and fills each cell that has hits. Cells are colored from a
 * 64-step blue-to-red palette built once when the class loads, or with a single lime brush for
 * simple results. Scale does all coordinate mapping and clamps its output, which keeps grid
 * indices inside the arrays.
 */
using static JalvaRel.Data.Processing.LocationUnit3D;
using System;
using System.Linq;
using JalvaRel.Data.Processing;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;

namespace JalvaRel.Server.Diagnostic.Charts
{
    internal static class LocationResultRenderer
    {
        /// <summary>
        /// Shared heat palette: 64 colors spread over the five Jet stops, each given alpha 180 so
        /// overlapping fills stay partly see-through.
        /// </summary>
        private static Color[] Palette { get; } = Opacity(Jet(64), 180);

        /// <summary>
        /// Spreads numberOfColors evenly over five stops from dark blue to dark red; with 64 colors
        /// the first entry is exactly DarkBlue and the last exactly DarkRed.
        /// </summary>
        private static Color[] Jet(int numberOfColors)
        {
            return Interpolate(numberOfColors, Color.DarkBlue,
                Color.Cyan, Color.Yellow, Color.Orange, Color.DarkRed);
        }

        /// <summary>
        /// Returns a new array with the same RGB values and every alpha replaced by a; the source
        /// array is left as it is.
        /// </summary>
        private static Color[] Opacity(Color[] source, byte a)
        {
            Color[] result = new Color[source.Length];
            for (int index = 0; index < source.Length; index++)
            {
                result[index] = Color.FromArgb(a, source[index].R, source[index].G, source[index].B);
            }
            return result;
        }

        /// <summary>
        /// Blends each ARGB channel linearly, so t = 0 gives color1 and t = 1 gives color2; the
        /// cast to byte drops the fraction, so blending 0 and 255 at t = 0.5 gives 127.
        /// </summary>
        private static Color Interpolate(Color color1, Color color2, double t)
        {
            double a = color1.A * (1.0 - t) + color2.A * t;
            double r = color1.R * (1.0 - t) + color2.R * t;
            double g = color1.G * (1.0 - t) + color2.G * t;
            double b = color1.B * (1.0 - t) + color2.B * t;
            return Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b);
        }

        private static Color[] Interpolate(int paletteSize, params Color[] colors)
        {
            Color[] array = new Color[paletteSize];
            for (int i = 0; i < paletteSize; i++)
            {
                // Maps index i onto the stop range 0..colors.Length-1; with 64 entries and 5
                // stops, i = 21 gives 21/63*4 = 1.33, so lower = 1 (Cyan), upper = 2 (Yellow) and
                // t = 0.33.
                double position = i / (double)(paletteSize - 1) * (colors.Length - 1);
                int lower = (int)position;
                // At the last index, position equals colors.Length-1 exactly, so upper is held at
                // lower to stay inside the array and the last stop is returned unblended.
                int upper = lower + 1 < colors.Length ? (lower + 1) : lower;
                array[i] = Interpolate(colors[lower], colors[upper], position - lower);
            }
            return array;
        }

        /// <summary>
        /// Maps value linearly from [min, max] to [minScale, maxScale] and clamps to that range,
        /// e.g. Scale(5, 0, 10, 0, 200) = 100 and Scale(15, 0, 10, 0, 200) = 200.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + ((value - min) / (max - min)) * (maxScale - minScale);
            // When min equals max the division yields NaN or infinity; such results fall back to
            // minScale instead of reaching the drawing code.
            if (double.IsNaN(result) || double.IsInfinity(result))
                return minScale;

            if (result < minScale) return minScale;
            if (result > maxScale) return maxScale;

            return result;
        }

        /// <summary>
        /// Output is (w+3) x (h+3) pixels: the front view is an h x h square on the left and the
        /// side view takes the remaining w - h columns.
        /// </summary>
        public static Bitmap Render(MotorLocationResult result, double w, double h)
        {
            var ratio = w / h;

            Bitmap image = new Bitmap((int)w + 3, (int)h + 3);

            var p1h = h;
            var p1w = w - p1h;

            // Both panels are disposed once they have been copied onto the combined image.
            using (var b1 = RenderFront(result, p1h, h))
            {
                using (var b2 = RenderSide(result, p1w, h))
                {
                    using (var g = Graphics.FromImage(image))
                    {
                        // The gray background shows as a border around the panels, which are drawn
                        // at offset 1.
                        g.FillRectangle(Brushes.Gray, 0, 0, image.Width, image.Height);
                        g.DrawImage(b1, 1, 1);
                        g.DrawImage(b2, (float)p1h, 1);

                        // Vertical separator at x = h, the boundary between the front and side
                        // panels.
                        g.DrawLine(new Pen(Brushes.Gray, 1), (float)p1h, 0, (float)p1h, image.Height);
                    }
                }
            }

            return image;
        }

        /// <summary>
        /// Draws the X/Y front view; both axes share one extent m and one pixel length minScale, so
        /// a circle in motor coordinates stays a circle on screen.
        /// </summary>
        public static Bitmap RenderFront(MotorLocationResult result, double w, double h)
        {
            var minScale = (float)Math.Min(w, h);
            Bitmap image = new Bitmap((int)w, (int)h);

            // Max and Average throw on an empty sequence, so at least one sensor must be checked.
            var mx = result.Pack.Sensors.Where(s => s.IsChecked).Where(s => s.IsChecked).Max(s => s.X);
            var my = result.Pack.Sensors.Where(s => s.IsChecked).Where(s => s.IsChecked).Max(s => s.Y);

            // The extent covers at least the pack's LX and LY as well as the farthest checked
            // sensor.
            mx = Math.Max(mx, result.Pack.LX);
            my = Math.Max(my, result.Pack.LY);

            var m = Math.Max(mx, my);

            var statorX = (float)Scale(result.Pack.Sensors.Where(s => s.IsChecked).Average(s => s.X), 0, m, 0, minScale);
            // Bitmap y grows downward, so scaled y values are subtracted from h to put the origin
            // at the bottom left.
            var statorY = (float)(h - Scale(result.Pack.Sensors.Where(s => s.IsChecked).Average(s => s.Y), 0, m, 0, minScale));
            var statorOuter = (float)Scale(result.Pack.DO, 0, m, 0, minScale);
            // Outer1 and Inner1 are diameters 20% of the DO-DI gap in from each edge; with DO =
            // 100 and DI = 60 they are 92 and 68.
            var statorOuter1 = (float)Scale(result.Pack.DO - (result.Pack.DO - result.Pack.DI) * 0.2, 0, m, 0, minScale);
            var statorInner1 = (float)Scale(result.Pack.DI + (result.Pack.DO - result.Pack.DI) * 0.2, 0, m, 0, minScale);
            var rotorOuter = (float)Scale(result.Pack.DI, 0, m, 0, minScale);

            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                graphics.FillRectangle(System.Drawing.Brushes.White, 0, 0, (int)w, (int)h);

                // Discs are painted largest first, each over the previous one: gray DO, yellow
                // Outer1, gray Inner1, white DI, leaving a yellow band between two gray rims
                // around a white centre.
                graphics.FillEllipse(System.Drawing.Brushes.Gray, statorX - statorOuter / 2f, statorY - statorOuter / 2f, statorOuter, statorOuter);
                graphics.FillEllipse(Brushes.Yellow, statorX - statorOuter1 / 2f, statorY - statorOuter1 / 2f, statorOuter1, statorOuter1);
                graphics.FillEllipse(Brushes.Gray, statorX - statorInner1 / 2f, statorY - statorInner1 / 2f, statorInner1, statorInner1);
                graphics.FillEllipse(System.Drawing.Brushes.White, statorX - rotorOuter / 2, statorY - rotorOuter / 2, rotorOuter, rotorOuter);

                // Draw location result
                var hits2D = new uint[result.MX, result.MY];
                int x, y;
                uint maxHits2d = 0;
                foreach (var point in result.Result)
                {
                    // Scale clamps to 0..MX-1, so out-of-range points land in edge cells instead
                    // of indexing outside hits2D; with m = 200, MX = 50 and X = 100 the value is
                    // 24.5, which Math.Round rounds to even, 24.
                    x = (int)Math.Round(Scale(point.X, 0, m, 0, result.MX - 1));
                    y = (int)Math.Round(Scale(point.Y, 0, m, 0, result.MY - 1));
                    hits2D[x, y]++;
                    if (hits2D[x, y] > maxHits2d)
                        maxHits2d = hits2D[x, y];
                }

                // maxHits2d is 0 only when result.Result is empty; the cells and centroid are then
                // skipped, which also keeps Average from running on an empty sequence.
                if (maxHits2d > 0)
                {
                    SolidBrush brush = new SolidBrush(Color.FromArgb(220, Color.Lime));
                    // Cell size is the pixel length divided by the mean grid dimension, plus just
                    // under one pixel.
                    var size = (minScale) / ((result.MX + result.MY) / 2f) + 0.99f/* magic */;
                    float gx, gy;
                    for (int i = 0; i < result.MX; i++)
                    {
                        for (int j = 0; j < result.MY; j++)
                        {
                            if (hits2D[i, j] > 0)
                            {
                                SolidBrush sliceBrush = null;
                                if (result.Type == MotorLocationResultType.Simple)
                                {
                                    sliceBrush = brush;
                                }
                                else
                                {
                                    // The hit count picks a palette entry relative to the busiest
                                    // cell: with maxHits2d = 10, a cell with 10 hits gets index 63
                                    // (dark red) and one with 1 hit gets 6.3, truncated to 6.
                                    sliceBrush = new SolidBrush(Palette[(int)Scale(hits2D[i, j], 0, maxHits2d, 0, Palette.Length - 1)]);
                                }

                                // gx spreads columns over 0..minScale; gy is the top edge of row
                                // j, since row j spans j..j+1 of MY rows before the flip.
                                gx = (float)Scale(i, 0, result.MX - 1, 0, minScale);
                                gy = (float)(h - Scale(j + 1, 0, result.MY, 0, minScale));
                                graphics.FillRectangle(sliceBrush, gx, gy, size, size);
                            }
                        }
                    }

                    // Centroid of all result points, scaled with m like the grid and marked by a
                    // dot whose diameter is 2% of the larger image side.
                    var cx = (float)Scale(result.Result.Average(r => r.X), 0, m, 0, minScale);
                    var cy = (float)Scale(result.Result.Average(r => r.Y), 0, m, 0, minScale);

                    var sz2 = (float)(Math.Max(h, w) * 0.02);
                    graphics.FillEllipse(Brushes.DarkBlue, cx - sz2 / 2f, (float)(h - cy) - sz2 / 2f, sz2, sz2);
                }

                graphics.DrawString("F", new Font("SegoeUI", 16), System.Drawing.Brushes.Blue, 0, 0);
            }
            return image;
        }

        /// <summary>
        /// Draws the Z/Y side view; unlike the front view, Z (against m) and Y (against ml) are
        /// scaled separately to w and h, so proportions follow the panel shape.
        /// </summary>
        public static Bitmap RenderSide(MotorLocationResult result, double w, double h)
        {
            Bitmap image = new Bitmap((int)w, (int)h);

            var mz = result.Pack.Sensors.Where(s => s.IsChecked).Max(s => s.Z);
            var my = result.Pack.Sensors.Where(s => s.IsChecked).Max(s => s.Y);

            // m bounds the Z axis by the pack's LZ, ml bounds the Y axis by LY.
            var m = Math.Max(mz, result.Pack.LZ);
            var ml = Math.Max(my, result.Pack.LY);

            var statorX = (float)Scale(result.Pack.Sensors.Where(s => s.IsChecked).Average(s => s.Z), 0, m, 0, w);
            var statorY = (float)(h - Scale(result.Pack.Sensors.Where(s => s.IsChecked).Average(s => s.Y), 0, ml, 0, h));

            // The stator is shown as a rectangle SW wide and DO tall, centred on the checked
            // sensors' mean Z and Y.
            var statorW = (float)Scale(result.Pack.SW, 0, m, 0, w);
            var statorH = (float)Scale(result.Pack.DO, 0, ml, 0, h);

            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                graphics.FillRectangle(System.Drawing.Brushes.White, 0, 0, (int)w, (int)h);
                graphics.FillRectangle(System.Drawing.Brushes.Gray, statorX - statorW / 2f, statorY - statorH / 2f, statorW, statorH);

                // Draw location result
                var hits2D = new uint[result.MZ, result.MY];
                int z, y;
                uint maxHits2d = 0;
                foreach (var point in result.Result)
                {
                    // Same binning as the front view, on an MZ x MY grid with a separate scale per
                    // axis.
                    z = (int)Math.Round(Scale(point.Z, 0, m, 0, result.MZ - 1));
                    y = (int)Math.Round(Scale(point.Y, 0, ml, 0, result.MY - 1));
                    hits2D[z, y]++;
                    if (hits2D[z, y] > maxHits2d)
                        maxHits2d = hits2D[z, y];
                }

                if (maxHits2d > 0)
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(220, Color.Lime)))
                    {
                        // Cells get separate width and height because the two axes are scaled to
                        // different pixel lengths.
                        var width = (float)w / ((result.MZ + result.MY) / 2f) + 0.99f/* magic */;
                        var height = (float)h / ((result.MZ + result.MY) / 2f) + 0.99f/* magic */;
                        float gx, gy;
                        for (int i = 0; i < result.MZ; i++)
                        {
                            for (int j = 0; j < result.MY; j++)
                            {
                                if (hits2D[i, j] > 0)
                                {
                                    SolidBrush sliceBrush = null;
                                    if (result.Type == MotorLocationResultType.Simple)
                                    {
                                        sliceBrush = brush;
                                    }
                                    else
                                    {
                                        sliceBrush = new SolidBrush(Palette[(int)Scale(hits2D[i, j], 0, maxHits2d, 0, Palette.Length - 1)]);
                                    }

                                    gx = (float)Scale(i, 0, result.MZ - 1, 0, w);
                                    gy = (float)(h - Scale(j + 1, 0, result.MY, 0, h));
                                    graphics.FillRectangle(sliceBrush, gx, gy, width, height);
                                }
                            }
                        }

                        // Centroid of all result points, mapped with the same per-axis scales as
                        // the grid.
                        var cx = (float)Scale(result.Result.Average(r => r.Z), 0, m, 0, w);
                        var cy = (float)Scale(result.Result.Average(r => r.Y), 0, ml, 0, h);

                        var sz2 = (float)(Math.Max(h, w) * 0.02);
                        graphics.FillEllipse(Brushes.DarkBlue, cx - sz2 / 2f, (float)(h - cy) - sz2 / 2f, sz2, sz2);
                    }
                }

                // The letter is placed 85% of the way across the panel, at the top.
                graphics.DrawString("F", new Font("SegoeUI", 16), System.Drawing.Brushes.Blue, (float)(w * 0.85), 0);
            }
            return image;
        }
    }
}
