// Stand-in for HelixToolkit.Wpf.MaterialHelper.CreateMaterial(Color, opacity).
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class MaterialHelper
    {
        public static Material CreateMaterial(Color color, double opacity)
        {
            return new DiffuseMaterial(new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B)));
        }
    }
}
