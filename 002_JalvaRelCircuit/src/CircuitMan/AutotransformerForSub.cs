/*
 * Supplies the picture of an autotransformer's join diagram block: two equal overlapping circles
 * on a 60 by 60 canvas, which the base class places under the title.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JalvaRel.Circuit.Join;

namespace JalvaRel.Circuit.CircuitMan
{
    /// <summary>
    /// Join diagram block of an autotransformer: two overlapping windings.
    /// </summary>
    public class AutotransformerForSub : BaseContent
    {
        protected override ContentControl GetContent()
        {
            var canvas = new Canvas { Width = 60, Height = 60 };
            var top = new Ellipse { Width = 36, Height = 36, Stroke = Brushes.Black, StrokeThickness = 2 };
            var bottom = new Ellipse { Width = 36, Height = 36, Stroke = Brushes.Black, StrokeThickness = 2 };
            // Left 12 centres each 36-wide circle: 12 + 36 + 12 = 60.
            Canvas.SetLeft(top, 12);
            Canvas.SetLeft(bottom, 12);
            // The top circle spans 0 to 36 and this one 22 to 58, so they overlap by 14 and stay
            // inside the canvas.
            Canvas.SetTop(bottom, 22);
            canvas.Children.Add(top);
            canvas.Children.Add(bottom);
            return new ContentControl { Content = canvas };
        }
    }
}
