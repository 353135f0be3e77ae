using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// A surface over a grid of points (Points[i, j]), two triangles per grid cell, painted on
    /// both sides with SurfaceBrush: the texture coordinate of a vertex is its height within the
    /// lowest to highest Z of the grid, so a horizontal gradient brush colours by height.
    /// </summary>
    public class SurfacePlotVisual3D : ModelVisual3D
    {
        private readonly GeometryModel3D _model = new GeometryModel3D();
        private Point3D[,] _points;
        private Brush _surfaceBrush;

        public SurfacePlotVisual3D()
        {
            Content = _model;
        }

        public Point3D[,] Points
        {
            get { return _points; }
            set { _points = value; _model.Geometry = CreateMesh(value); }
        }

        public Brush SurfaceBrush
        {
            get { return _surfaceBrush; }
            set
            {
                _surfaceBrush = value;
                _model.Material = _model.BackMaterial = value == null ? null : new DiffuseMaterial(value);
            }
        }

        internal static MeshGeometry3D CreateMesh(Point3D[,] points)
        {
            if (points == null)
                return null;
            int rows = points.GetLength(0), columns = points.GetLength(1);
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var p in points)
            {
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }
            var range = maxZ > minZ ? maxZ - minZ : 1;
            var mesh = new MeshGeometry3D();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < columns; j++)
                {
                    mesh.Positions.Add(points[i, j]);
                    mesh.TextureCoordinates.Add(new System.Windows.Point((points[i, j].Z - minZ) / range, 0.5));
                }
            for (int i = 0; i + 1 < rows; i++)
                for (int j = 0; j + 1 < columns; j++)
                {
                    int a = i * columns + j, b = a + 1, c = a + columns, d = c + 1;
                    mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(c); mesh.TriangleIndices.Add(b);
                    mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(c); mesh.TriangleIndices.Add(d);
                }
            return mesh;
        }
    }
}
