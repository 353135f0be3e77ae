using System.Windows;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Page layouts of the reports in device-independent units (1/96 inch): A4 with 2 cm margins
    /// (A4) and with 1 cm margins (A4_1); the column spans the printable width.
    /// </summary>
    public class PrintLayout
    {
        private const double Cm = 96 / 2.54;

        public static readonly PrintLayout A4 = new PrintLayout(new Size(21 * Cm, 29.7 * Cm), new Thickness(2 * Cm));
        public static readonly PrintLayout A4_1 = new PrintLayout(new Size(21 * Cm, 29.7 * Cm), new Thickness(1 * Cm));

        public PrintLayout(Size size, Thickness margin)
        {
            Size = size;
            Margin = margin;
        }

        public Size Size { get; }

        public Thickness Margin { get; }

        public double ColumnWidth => Size.Width - Margin.Left - Margin.Right;
    }
}
