using System.Windows;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Result marks of the PD-Expert tester, drawn rather than loaded: a green tick when the rule
    /// found its defect, a red cross when it found none.
    /// </summary>
    public static class ImageProvider
    {
        public static ImageSource ApproveImage { get; } = Create("M 2,9 L 6,13 L 14,3", Brushes.Green);

        public static ImageSource NoneImage { get; } = Create("M 3,3 L 13,13 M 13,3 L 3,13", Brushes.Red);

        private static ImageSource Create(string path, Brush brush)
        {
            var image = new DrawingImage(new GeometryDrawing(null, new Pen(brush, 2.5), Geometry.Parse(path)));
            image.Freeze();
            return image;
        }
    }
}
