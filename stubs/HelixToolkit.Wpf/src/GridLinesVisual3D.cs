// Stand-in for HelixToolkit.Wpf.GridLinesVisual3D: thin flat boxes along the grid lines, major lines twice as thick.
using System;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class GridLinesVisual3D : MeshElement3D
    {
        private Point3D center;
        private double length = 10, width = 10, thickness = 0.08, minorDistance = 2.5, majorDistance = 10;
        private Vector3D lengthDirection = new Vector3D(1, 0, 0), normal = new Vector3D(0, 0, 1);

        public GridLinesVisual3D() => this.UpdateModel();

        public Point3D Center { get => this.center; set { this.center = value; this.UpdateModel(); } }

        public double Length { get => this.length; set { this.length = value; this.UpdateModel(); } }

        public double Width { get => this.width; set { this.width = value; this.UpdateModel(); } }

        public double Thickness { get => this.thickness; set { this.thickness = value; this.UpdateModel(); } }

        public double MinorDistance { get => this.minorDistance; set { this.minorDistance = value; this.UpdateModel(); } }

        public double MajorDistance { get => this.majorDistance; set { this.majorDistance = value; this.UpdateModel(); } }

        public Vector3D LengthDirection { get => this.lengthDirection; set { this.lengthDirection = value; this.UpdateModel(); } }

        public Vector3D Normal { get => this.normal; set { this.normal = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var u = this.lengthDirection;
            u.Normalize();
            var v = Vector3D.CrossProduct(this.normal, u);
            v.Normalize();
            var builder = new MeshBuilder();
            if (this.minorDistance <= 0)
                return builder.ToMesh();
            this.AddLines(builder, u, v, this.length, this.width);
            this.AddLines(builder, v, u, this.width, this.length);
            return builder.ToMesh();
        }

        // Lines across the 'across' direction, spaced along 'along' over alongSize, each acrossSize long.
        private void AddLines(MeshBuilder builder, Vector3D along, Vector3D across, double alongSize, double acrossSize)
        {
            var n = (int)Math.Floor(alongSize / 2 / this.minorDistance);
            for (var i = -n; i <= n; i++)
            {
                var offset = i * this.minorDistance;
                var major = this.majorDistance > 0 && Math.Abs(Math.IEEERemainder(offset, this.majorDistance)) < 1e-9;
                var t = major ? this.thickness * 2 : this.thickness;
                var c = this.center + along * offset;
                builder.AddQuad(c - along * t / 2 - across * acrossSize / 2, c + along * t / 2 - across * acrossSize / 2,
                    c + along * t / 2 + across * acrossSize / 2, c - along * t / 2 + across * acrossSize / 2);
            }
        }
    }
}
