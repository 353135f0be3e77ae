// Stand-in for HelixToolkit.Wpf.Point3DExtensions.ToVector3D.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Point3DExtensions
    {
        public static Vector3D ToVector3D(this Point3D point) => new Vector3D(point.X, point.Y, point.Z);
    }
}
