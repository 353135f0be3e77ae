using System.Drawing;

namespace netExtensionLib.Charting
{
    /// <summary>
    /// A slice of a PieChartDrawer: its title, share (%) and colour.
    /// </summary>
    public class PieChartItem
    {
        public string Title { get; set; }

        public double Value { get; set; }

        public Color Color { get; set; }
    }
}
