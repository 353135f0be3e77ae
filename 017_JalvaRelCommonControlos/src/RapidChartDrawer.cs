using System;
using System.Linq;
using System.Windows;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// The scale of a RapidChart: the X range of its points and the Y range, from the points or the
    /// fixed bounds, widened to whole steps.
    /// </summary>
    public class RapidChartDrawer
    {
        /// <summary>Widens the Y span to 1, 2 or 5 times a power of ten.</summary>
        public bool SmartRounding { get; set; } = true;

        /// <summary>Rounds the top of the Y range up to a whole number.</summary>
        public bool ForceCelling { get; set; }

        /// <summary>Fixed bottom of the Y range; null follows the lowest point.</summary>
        public double? Minimum { get; set; }

        /// <summary>Fixed top of the Y range; null follows the highest point.</summary>
        public double? Maximum { get; set; }

        /// <summary>
        /// When not 0, the bottom follows the lowest point shifted by this amount, but stays at or above
        /// Minimum (e.g. Minimum -75, DownShift -20, lowest point -40: the bottom is -60).
        /// </summary>
        public double DownShift { get; set; }

        /// <summary>When above 0, both Y bounds are widened to multiples of it.</summary>
        public double Step { get; set; }

        /// <summary>Forced Y range shared with other charts (common scale); NaN leaves the fitted bound.</summary>
        public double PlotMin { get; set; } = double.NaN;
        public double PlotMax { get; set; } = double.NaN;

        /// <summary>The Y range the points gave at the last fit, before PlotMin/PlotMax; NaN before any.</summary>
        public double ActualPlotMin { get; private set; } = double.NaN;
        public double ActualPlotMax { get; private set; } = double.NaN;

        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }

        internal void Fit(Point[] points)
        {
            if (points.Length == 0)
            {
                return;
            }
            MinX = points.Min(p => p.X);
            MaxX = points.Max(p => p.X);
            var low = points.Min(p => p.Y);
            var bottom = Minimum ?? low;
            if (DownShift != 0 && Minimum.HasValue)
            {
                bottom = Math.Max(Minimum.Value, low + DownShift);
            }
            var top = Maximum ?? Math.Max(points.Max(p => p.Y), bottom);
            if (Step > 0)
            {
                bottom = Math.Floor(bottom / Step) * Step;
                top = Math.Ceiling(top / Step) * Step;
            }
            if (ForceCelling)
            {
                top = Math.Ceiling(top);
            }
            if (SmartRounding && top > bottom)
            {
                var power = Math.Pow(10, Math.Floor(Math.Log10(top - bottom)));
                var factor = new[] { 1d, 2d, 5d, 10d }.First(f => f * power >= top - bottom);
                top = bottom + factor * power;
            }
            if (top <= bottom)
            {
                top = bottom + (Step > 0 ? Step : 1);
            }
            ActualPlotMin = bottom;
            ActualPlotMax = top;
            MinY = double.IsNaN(PlotMin) ? bottom : PlotMin;
            MaxY = double.IsNaN(PlotMax) ? top : PlotMax;
        }
    }
}
