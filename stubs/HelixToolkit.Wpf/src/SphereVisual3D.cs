// Stand-in for HelixToolkit.Wpf.SphereVisual3D.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class SphereVisual3D : MeshElement3D
    {
        private Point3D center;
        private double radius = 1;

        public SphereVisual3D() => this.UpdateModel();

        public Point3D Center { get => this.center; set { this.center = value; this.UpdateModel(); } }

        public double Radius { get => this.radius; set { this.radius = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var builder = new MeshBuilder();
            // The grid here is always 24 by 12 steps; Helix sets it through ThetaDiv and PhiDiv,
            // which this stub lacks.
            builder.AddEllipsoid(this.center, this.radius, this.radius, this.radius);
            return builder.ToMesh();
        }
    }
}
