// Stand-in for HelixToolkit.Wpf.RectangleVisual3D: a flat rectangle of Length along LengthDirection and Width across it,
// centred on Origin, facing Normal.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class RectangleVisual3D : MeshElement3D
    {
        private Point3D origin;
        private Vector3D normal = new Vector3D(0, 0, 1), lengthDirection = new Vector3D(1, 0, 0);
        private double length = 10, width = 10;

        public RectangleVisual3D() => this.UpdateModel();

        public Point3D Origin { get => this.origin; set { this.origin = value; this.UpdateModel(); } }

        public Vector3D Normal { get => this.normal; set { this.normal = value; this.UpdateModel(); } }

        public Vector3D LengthDirection { get => this.lengthDirection; set { this.lengthDirection = value; this.UpdateModel(); } }

        public double Length { get => this.length; set { this.length = value; this.UpdateModel(); } }

        public double Width { get => this.width; set { this.width = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var u = this.lengthDirection;
            u.Normalize();
            var v = Vector3D.CrossProduct(this.normal, u);
            v.Normalize();
            u *= this.length / 2;
            v *= this.width / 2;
            var builder = new MeshBuilder();
            // This makes a single quad; Helix splits the rectangle into DivLength by DivWidth
            // cells, and this stub has neither property.
            builder.AddQuad(this.origin - u - v, this.origin + u - v, this.origin + u + v, this.origin - u + v);
            return builder.ToMesh();
        }
    }
}
