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

        /// <summary>
        /// A material group of the brush (lit by ambient light of grey level ambient) and a white highlight of the given
        /// specular power; an animated brush needs freeze false.
        /// </summary>
        public static Material CreateMaterial(Brush brush, double specularPower, byte ambient, bool freeze)
        {
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(brush) { AmbientColor = Color.FromRgb(ambient, ambient, ambient) });
            group.Children.Add(new SpecularMaterial(Brushes.White, specularPower));
            if (freeze)
                group.Freeze();
            return group;
        }
    }
}
