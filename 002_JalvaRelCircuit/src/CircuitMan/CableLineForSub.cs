using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JalvaRel.Circuit.Join;

namespace JalvaRel.Circuit.CircuitMan
{
    /// <summary>
    /// Join diagram block of a cable line: a thick vertical line.
    /// </summary>
    public class CableLineForSub : BaseContent
    {
        protected override ContentControl GetContent()
        {
            return new ContentControl { Content = new Line { X1 = 30, X2 = 30, Y1 = 0, Y2 = 50, Stroke = Brushes.Black, StrokeThickness = 4 } };
        }
    }
}
