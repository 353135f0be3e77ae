/*
 * Renders an OxyPlot model into a fixed-size white WPF Canvas, so a report gets the chart as
 * vector shapes without an on-screen plot view.
 */
using OxyPlot;
using OxyPlot.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Privilix.Portable.Reporting
{
    public static class OxyExport
    {
        public static Canvas WriteCanvas(this IPlotModel model, double width, double height)
        {
            var canvas = new Canvas
            {
                Width = width,
                Height = height,
                Background = Brushes.White
            };

            // Measure and Arrange give the canvas its final size before the render context draws
            // into it.
            canvas.Measure(new System.Windows.Size(width, height));
            canvas.Arrange(new Rect(0, 0, width, height));

            var rc = new CanvasRenderContext(canvas);
            rc.TextFormattingMode = TextFormattingMode.Ideal;

            model.Update(true);
            model.Render(rc, new OxyRect(0, 0, width, height));

            canvas.UpdateLayout();

            return canvas;
        }
    }
}
