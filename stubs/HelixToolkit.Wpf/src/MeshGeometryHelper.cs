// Stand-in for HelixToolkit.Wpf.MeshGeometryHelper: where a plane cuts a mesh (segments) and the joining of those
// segments into polylines.
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class MeshGeometryHelper
    {
        /// <summary>
        /// The segments (two points each) where the plane through position with the given normal cuts the mesh triangles.
        /// </summary>
        public static IEnumerable<Point3D> GetContourSegments(MeshGeometry3D mesh, Point3D position, Vector3D normal)
        {
            var indices = mesh.TriangleIndices;
            for (var t = 0; t + 2 < indices.Count; t += 3)
            {
                var cut = new List<Point3D>();
                for (var e = 0; e < 3; e++)
                {
                    Point3D a = mesh.Positions[indices[t + e]], b = mesh.Positions[indices[t + (e + 1) % 3]];
                    double da = Vector3D.DotProduct(a - position, normal), db = Vector3D.DotProduct(b - position, normal);
                    if ((da > 0) != (db > 0))
                        cut.Add(a + (b - a) * (da / (da - db)));
                }

                if (cut.Count == 2)
                {
                    yield return cut[0];
                    yield return cut[1];
                }
            }
        }

        /// <summary>
        /// Joins the segments (two points each) into polylines where their ends meet within eps.
        /// </summary>
        public static IEnumerable<IList<Point3D>> CombineSegments(IList<Point3D> segments, double eps)
        {
            var open = new List<Point3D[]>();
            for (var i = 0; i + 1 < segments.Count; i += 2)
                open.Add(new[] { segments[i], segments[i + 1] });
            while (open.Count > 0)
            {
                var line = new List<Point3D>(open[0]);
                open.RemoveAt(0);
                for (var joined = true; joined;)
                {
                    joined = false;
                    for (var i = 0; i < open.Count && !joined; i++)
                    {
                        Point3D a = open[i][0], b = open[i][1];
                        if (Near(line[line.Count - 1], a, eps)) line.Add(b);
                        else if (Near(line[line.Count - 1], b, eps)) line.Add(a);
                        else if (Near(line[0], a, eps)) line.Insert(0, b);
                        else if (Near(line[0], b, eps)) line.Insert(0, a);
                        else continue;
                        open.RemoveAt(i);
                        joined = true;
                    }
                }

                yield return line;
            }
        }

        private static bool Near(Point3D p, Point3D q, double eps) => (p - q).LengthSquared <= eps * eps;
    }
}
