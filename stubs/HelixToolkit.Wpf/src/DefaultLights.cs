// Stand-in for HelixToolkit.Wpf.DefaultLights: three directional lights.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            this.Content = new Model3DGroup
            {
                Children =
                {
                    new DirectionalLight(Color.FromRgb(180, 180, 180), new Vector3D(-1, -1, -1)),
                    new DirectionalLight(Color.FromRgb(120, 120, 120), new Vector3D(1, -1, -0.1)),
                    new DirectionalLight(Color.FromRgb(60, 60, 60), new Vector3D(0.1, 1, -1)),
                }
            };
        }
    }
}
