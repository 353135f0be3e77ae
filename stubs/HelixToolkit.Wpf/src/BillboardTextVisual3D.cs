// Stand-in for HelixToolkit.Wpf.BillboardTextVisual3D: a text label at a 3-D position. Helix draws it facing the camera;
// the plain stand-in keeps the text and its look and draws nothing.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class BillboardTextVisual3D : ModelVisual3D
    {
        public string Text { get; set; }

        public Point3D Position { get; set; }

        public Brush Foreground { get; set; } = Brushes.Black;

        public double FontSize { get; set; }
    }
}
