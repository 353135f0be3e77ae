// Stand-in for HelixToolkit.Wpf.Plane3D: a plane through Position with the given Normal.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class Plane3D
    {
        public Plane3D(Point3D position, Vector3D normal)
        {
            this.Position = position;
            this.Normal = normal;
        }

        public Point3D Position { get; set; }

        public Vector3D Normal { get; set; }
    }
}
