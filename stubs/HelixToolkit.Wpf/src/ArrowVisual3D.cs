// Stand-in for HelixToolkit.Wpf.ArrowVisual3D: a shaft of Diameter from Point1 to Point2 whose last HeadLength
// diameters are twice as thick (the head; Helix draws a cone there).
using System;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class ArrowVisual3D : MeshElement3D
    {
        private Point3D point1, point2 = new Point3D(0, 0, 10);
        private double diameter = 1, headLength = 3;

        public ArrowVisual3D() => this.UpdateModel();

        public Point3D Point1 { get => this.point1; set { this.point1 = value; this.UpdateModel(); } }

        public Point3D Point2 { get => this.point2; set { this.point2 = value; this.UpdateModel(); } }

        public double Diameter { get => this.diameter; set { this.diameter = value; this.UpdateModel(); } }

        public double HeadLength { get => this.headLength; set { this.headLength = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var axis = this.point2 - this.point1;
            var head = axis.Length == 0 ? 0 : Math.Min(1, this.headLength * this.diameter / axis.Length);
            var neck = this.point1 + axis * (1 - head);
            var builder = new MeshBuilder();
            builder.AddPipe(this.point1, neck, this.diameter);
            builder.AddPipe(neck, this.point2, this.diameter * 2);
            return builder.ToMesh();
        }
    }
}
