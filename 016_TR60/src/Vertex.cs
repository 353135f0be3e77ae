// Moved from TR60DesignerControl.xaml.cs, which stays out of the build; MainControl uses it.
namespace TR60
{
    internal class Vertex : MIConvexHull.IVertex
    {
        public Vertex(System.Windows.Media.Media3D.Point3D point) => Position = new[] { point.X, point.Y, point.Z };
        public double[] Position { get; set; }
    }
}
