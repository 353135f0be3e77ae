using System.Collections.Generic;
using SkiaSharp;

namespace SkiaSharpUtils
{
    /// <summary>
    /// One line of an SChart. Series with the same AxisKey share a y range; MinY/MaxY, when they differ, fix it,
    /// and StaticRange is the least span it has.
    /// </summary>
    public class SChartSeries
    {
        public string Title { get; set; }
        public SKColor Color { get; set; } = SKColors.Blue;
        public SKColor? Fill { get; set; }
        public double Thickness { get; set; } = 2;
        public bool StepChange { get; set; }
        public double? StaticRange { get; set; }
        public int AxisKey { get; set; } = -1;
        public double AxisOffset { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
        public List<SDoublePoint> Points { get; } = new List<SDoublePoint>();
    }
}
