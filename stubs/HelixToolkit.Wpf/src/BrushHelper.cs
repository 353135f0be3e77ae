// Stand-in for HelixToolkit.Wpf.BrushHelper.CreateGradientBrush: a horizontal linear gradient through the colours,
// evenly spaced.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace HelixToolkit.Wpf
{
    public static class BrushHelper
    {
        /// <summary>
        /// This stub always makes a horizontal gradient, while Helix's version also takes a flag
        /// for a vertical one.
        /// </summary>
        public static LinearGradientBrush CreateGradientBrush(IList<Color> colors)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            for (var i = 0; i < colors.Count; i++)
                brush.GradientStops.Add(new GradientStop(colors[i], colors.Count == 1 ? 0 : (double)i / (colors.Count - 1)));
            return brush;
        }
    }
}
