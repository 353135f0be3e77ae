// Stand-in for HelixToolkit.Wpf.EllipsoidVisual3D.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class EllipsoidVisual3D : MeshElement3D
    {
        private Point3D center;
        private double radiusX = 1, radiusY = 1, radiusZ = 1;

        public EllipsoidVisual3D() => this.UpdateModel();

        public Point3D Center { get => this.center; set { this.center = value; this.UpdateModel(); } }

        public double RadiusX { get => this.radiusX; set { this.radiusX = value; this.UpdateModel(); } }

        public double RadiusY { get => this.radiusY; set { this.radiusY = value; this.UpdateModel(); } }

        public double RadiusZ { get => this.radiusZ; set { this.radiusZ = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var builder = new MeshBuilder();
            // The grid here is always 24 by 12 steps; Helix sets it through ThetaDiv and PhiDiv,
            // which this stub lacks.
            builder.AddEllipsoid(this.center, this.radiusX, this.radiusY, this.radiusZ);
            return builder.ToMesh();
        }
    }
}
