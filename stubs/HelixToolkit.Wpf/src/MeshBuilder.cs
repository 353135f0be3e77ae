// Stand-in for HelixToolkit.Wpf.MeshBuilder: builds triangle meshes (boxes, ellipsoids, pipes, quads) into a MeshGeometry3D.
using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class MeshBuilder
    {
        private const int Divisions = 24;

        public Point3DCollection Positions { get; } = new Point3DCollection();

        // Normals and texture coordinates are never made here; the flags are kept for the callers that set them.
        public bool CreateNormals { get; set; }

        public bool CreateTextureCoordinates { get; set; }

        public Int32Collection TriangleIndices { get; } = new Int32Collection();

        public void AddQuad(Point3D p0, Point3D p1, Point3D p2, Point3D p3)
        {
            var i = this.Positions.Count;
            this.Positions.Add(p0);
            this.Positions.Add(p1);
            this.Positions.Add(p2);
            this.Positions.Add(p3);
            foreach (var k in new[] { 0, 1, 2, 2, 3, 0 })
                this.TriangleIndices.Add(i + k);
        }

        /// <summary>
        /// A box of xlength, ylength and zlength around center, six outward faces.
        /// </summary>
        public void AddBox(Point3D center, double xlength, double ylength, double zlength)
        {
            this.AddBox(center, xlength, ylength, zlength, BoxFaces.All);
        }

        /// <summary>
        /// The chosen outward faces of a box of xlength, ylength and zlength around center.
        /// </summary>
        public void AddBox(Point3D center, double xlength, double ylength, double zlength, BoxFaces faces)
        {
            double x0 = center.X - xlength / 2, x1 = center.X + xlength / 2;
            double y0 = center.Y - ylength / 2, y1 = center.Y + ylength / 2;
            double z0 = center.Z - zlength / 2, z1 = center.Z + zlength / 2;
            if ((faces & BoxFaces.Top) != 0)
                this.AddQuad(new Point3D(x0, y0, z1), new Point3D(x1, y0, z1), new Point3D(x1, y1, z1), new Point3D(x0, y1, z1));
            if ((faces & BoxFaces.Bottom) != 0)
                this.AddQuad(new Point3D(x0, y1, z0), new Point3D(x1, y1, z0), new Point3D(x1, y0, z0), new Point3D(x0, y0, z0));
            if ((faces & BoxFaces.Left) != 0)
                this.AddQuad(new Point3D(x0, y0, z0), new Point3D(x1, y0, z0), new Point3D(x1, y0, z1), new Point3D(x0, y0, z1));
            if ((faces & BoxFaces.Right) != 0)
                this.AddQuad(new Point3D(x1, y1, z0), new Point3D(x0, y1, z0), new Point3D(x0, y1, z1), new Point3D(x1, y1, z1));
            if ((faces & BoxFaces.Back) != 0)
                this.AddQuad(new Point3D(x0, y1, z0), new Point3D(x0, y0, z0), new Point3D(x0, y0, z1), new Point3D(x0, y1, z1));
            if ((faces & BoxFaces.Front) != 0)
                this.AddQuad(new Point3D(x1, y0, z0), new Point3D(x1, y1, z0), new Point3D(x1, y1, z1), new Point3D(x1, y0, z1));
        }

        /// <summary>
        /// An ellipsoid around center on a latitude/longitude grid.
        /// </summary>
        public void AddEllipsoid(Point3D center, double radiusx, double radiusy, double radiusz)
        {
            var rows = Divisions / 2;
            var start = this.Positions.Count;
            for (var i = 0; i <= rows; i++)
            {
                var theta = Math.PI * i / rows;
                for (var j = 0; j <= Divisions; j++)
                {
                    var phi = 2 * Math.PI * j / Divisions;
                    this.Positions.Add(new Point3D(center.X + radiusx * Math.Sin(theta) * Math.Cos(phi),
                        center.Y + radiusy * Math.Sin(theta) * Math.Sin(phi), center.Z + radiusz * Math.Cos(theta)));
                }
            }

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < Divisions; j++)
                {
                    var a = start + i * (Divisions + 1) + j;
                    var b = a + Divisions + 1;
                    foreach (var k in new[] { a, b, a + 1, a + 1, b, b + 1 })
                        this.TriangleIndices.Add(k);
                }
            }
        }

        /// <summary>
        /// A cylinder of the given diameter from point1 to point2, closed at both ends.
        /// </summary>
        public void AddPipe(Point3D point1, Point3D point2, double diameter)
        {
            if (!Across(point1, point2, out var u, out var v))
                return;
            var r = diameter / 2;
            var start = this.Positions.Count;
            this.Positions.Add(point1);
            this.Positions.Add(point2);
            for (var j = 0; j < Divisions; j++)
            {
                var a = 2 * Math.PI * j / Divisions;
                var d = u * (r * Math.Cos(a)) + v * (r * Math.Sin(a));
                this.Positions.Add(point1 + d);
                this.Positions.Add(point2 + d);
            }

            for (var j = 0; j < Divisions; j++)
            {
                var p = start + 2 + 2 * j;
                var q = start + 2 + 2 * ((j + 1) % Divisions);
                foreach (var k in new[] { p, q, p + 1, p + 1, q, q + 1, start, q, p, start + 1, p + 1, q + 1 })
                    this.TriangleIndices.Add(k);
            }
        }

        /// <summary>
        /// A tube with a hole of innerDiameter from point1 to point2: outer and inner walls and the two rings at the ends.
        /// </summary>
        public void AddPipe(Point3D point1, Point3D point2, double innerDiameter, double diameter)
        {
            if (!Across(point1, point2, out var u, out var v))
                return;
            for (var j = 0; j < Divisions; j++)
            {
                double a = 2 * Math.PI * j / Divisions, b = 2 * Math.PI * (j + 1) / Divisions;
                Vector3D da = u * Math.Cos(a) + v * Math.Sin(a), db = u * Math.Cos(b) + v * Math.Sin(b);
                double r = diameter / 2, ri = innerDiameter / 2;
                this.AddQuad(point1 + da * r, point1 + db * r, point2 + db * r, point2 + da * r);
                this.AddQuad(point2 + da * ri, point2 + db * ri, point1 + db * ri, point1 + da * ri);
                this.AddQuad(point1 + db * r, point1 + da * r, point1 + da * ri, point1 + db * ri);
                this.AddQuad(point2 + da * r, point2 + db * r, point2 + db * ri, point2 + da * ri);
            }
        }

        // Two unit vectors across the axis from point1 to point2, square to it and to each other; false for a zero axis.
        private static bool Across(Point3D point1, Point3D point2, out Vector3D u, out Vector3D v)
        {
            var axis = point2 - point1;
            u = v = default(Vector3D);
            if (axis.Length == 0)
                return false;
            axis.Normalize();
            u = Vector3D.CrossProduct(axis, Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            u.Normalize();
            v = Vector3D.CrossProduct(axis, u);
            return true;
        }

        public MeshGeometry3D ToMesh(bool freeze = false)
        {
            var mesh = new MeshGeometry3D { Positions = this.Positions.Clone(), TriangleIndices = this.TriangleIndices.Clone() };
            if (freeze)
                mesh.Freeze();
            return mesh;
        }
    }
}
