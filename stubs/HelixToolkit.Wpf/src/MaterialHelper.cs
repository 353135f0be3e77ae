// Stand-in for HelixToolkit.Wpf.MaterialHelper: diffuse materials of a colour, and a group of diffuse, emissive and
// specular materials of given brushes.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class MaterialHelper
    {
        public static Material CreateMaterial(Color color) => CreateMaterial(color, 1);

        public static Material CreateMaterial(Color color, double opacity)
        {
            return new DiffuseMaterial(new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B)));
        }

        /// <summary>
        /// A material group: the diffuse brush at the given opacity, then the emissive and the specular brush where given.
        /// </summary>
        public static Material CreateMaterial(Brush diffuse, Brush emissive, Brush specular, double opacity, double specularPower,
            bool freeze = true)
        {
            var group = new MaterialGroup();
            var brush = diffuse.Clone();
            brush.Opacity = opacity;
            group.Children.Add(new DiffuseMaterial(brush));
            if (emissive != null)
                group.Children.Add(new EmissiveMaterial(emissive));
            if (specular != null)
                group.Children.Add(new SpecularMaterial(specular, specularPower));
            if (freeze)
                group.Freeze();
            return group;
        }
    }
}
