// Stand-in for HelixToolkit.Wpf.PipeVisual3D: a closed cylinder from Point1 to Point2, a tube when InnerDiameter is set.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class PipeVisual3D : MeshElement3D
    {
        private Point3D point1, point2 = new Point3D(0, 0, 10);
        private double diameter = 1, innerDiameter;

        public PipeVisual3D() => this.UpdateModel();

        public Point3D Point1 { get => this.point1; set { this.point1 = value; this.UpdateModel(); } }

        public Point3D Point2 { get => this.point2; set { this.point2 = value; this.UpdateModel(); } }

        public double Diameter { get => this.diameter; set { this.diameter = value; this.UpdateModel(); } }

        public double InnerDiameter { get => this.innerDiameter; set { this.innerDiameter = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var builder = new MeshBuilder();
            // The pipe always has 24 sides here; Helix sets the count through ThetaDiv, which this
            // stub lacks.
            if (this.innerDiameter > 0)
                builder.AddPipe(this.point1, this.point2, this.innerDiameter, this.diameter);
            else
                builder.AddPipe(this.point1, this.point2, this.diameter);
            return builder.ToMesh();
        }
    }
}
