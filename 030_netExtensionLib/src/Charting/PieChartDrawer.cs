using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace netExtensionLib.Charting
{
    /// <summary>
    /// A pie of shares in percent: each item a slice from the top clockwise, largest first, in its colour; what the
    /// items leave of 100 % is drawn WhiteSmoke.
    /// </summary>
    public class PieChartDrawer
    {
        public List<PieChartItem> Items { get; } = new List<PieChartItem>();

        /// <summary>
        /// The pie on a transparent square bitmap of size pixels.
        /// </summary>
        public Bitmap Draw(int size)
        {
            var bitmap = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 1))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var bounds = new RectangleF(1, 1, size - 2, size - 2);
                float start = -90;
                foreach (var item in Items.Where(i => i.Value > 0).OrderByDescending(i => i.Value))
                {
                    var sweep = (float)(Math.Min(item.Value, 100) * 3.6);
                    using (var brush = new SolidBrush(item.Color))
                        g.FillPie(brush, bounds.X, bounds.Y, bounds.Width, bounds.Height, start, sweep);
                    g.DrawPie(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height, start, sweep);
                    start += sweep;
                }
                var rest = 270 - start;
                if (rest > 0)
                {
                    using (var brush = new SolidBrush(Color.WhiteSmoke))
                        g.FillPie(brush, bounds.X, bounds.Y, bounds.Width, bounds.Height, start, rest);
                    g.DrawPie(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height, start, rest);
                }
            }
            return bitmap;
        }
    }
}
