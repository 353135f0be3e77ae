// Stand-in for MIConvexHull.ConvexHull.Create (3-D only): an incremental convex hull of the vertices.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIConvexHull
{
    public static class ConvexHull
    {
        public static ConvexHullCreationResult<TVertex, DefaultConvexFace<TVertex>> Create<TVertex>(IList<TVertex> data, double tolerance)
            where TVertex : IVertex
        {
            var p = data.Select(v => v.Position).ToList();
            var result = new ConvexHullCreationResult<TVertex, DefaultConvexFace<TVertex>>();
            // Fewer than four points, or points lying within tolerance of one plane (checked
            // below), leave Result null with no outcome or error message, whereas the library
            // reports the reason through the result's Outcome and ErrorMessage.
            if (p.Count < 4)
                return result;

            // Start from a tetrahedron of well spread points; none means the points span no volume.
            var i1 = Enumerable.Range(0, p.Count).OrderByDescending(i => Norm(Sub(p[i], p[0]))).First();
            var i2 = Enumerable.Range(0, p.Count).OrderByDescending(i => Norm(Cross(Sub(p[i1], p[0]), Sub(p[i], p[0])))).First();
            var i3 = Enumerable.Range(0, p.Count).OrderByDescending(i => Math.Abs(Height(p, 0, i1, i2, i))).First();
            if (Math.Abs(Height(p, 0, i1, i2, i3)) <= tolerance)
                return result;

            var faces = new List<int[]>();
            foreach (var f in new[] { new[] { 0, i1, i2, i3 }, new[] { 0, i1, i3, i2 }, new[] { 0, i2, i3, i1 }, new[] { i1, i2, i3, 0 } })
                faces.Add(Height(p, f[0], f[1], f[2], f[3]) < 0 ? new[] { f[0], f[1], f[2] } : new[] { f[0], f[2], f[1] });

            for (var k = 0; k < p.Count; k++)
            {
                if (k == 0 || k == i1 || k == i2 || k == i3)
                    continue;
                var visible = faces.Where(f => Height(p, f[0], f[1], f[2], k) > tolerance).ToList();
                if (visible.Count == 0)
                    continue;
                var edges = new HashSet<(int, int)>(visible.SelectMany(f => new[] { (f[0], f[1]), (f[1], f[2]), (f[2], f[0]) }));
                faces.RemoveAll(visible.Contains);
                foreach (var (a, b) in edges.Where(e => !edges.Contains((e.Item2, e.Item1))).ToList())
                    faces.Add(new[] { a, b, k });
            }

            var used = faces.SelectMany(f => f).Distinct().OrderBy(i => i).ToList();
            result.Result = new ConvexHull<TVertex, DefaultConvexFace<TVertex>>
            {
                Points = used.Select(i => data[i]).ToList(),
                Faces = faces.Select(f => new DefaultConvexFace<TVertex> { Vertices = f.Select(i => data[i]).ToArray() }).ToList(),
            };
            return result;
        }

        // Signed distance of point d from the plane through a, b, c (positive on the side the normal (b-a)x(c-a) points to).
        private static double Height(List<double[]> p, int a, int b, int c, int d)
        {
            var n = Cross(Sub(p[b], p[a]), Sub(p[c], p[a]));
            var len = Norm(n);
            return len == 0 ? 0 : Dot(n, Sub(p[d], p[a])) / len;
        }

        private static double[] Sub(double[] x, double[] y) => new[] { x[0] - y[0], x[1] - y[1], x[2] - y[2] };

        private static double[] Cross(double[] x, double[] y) => new[] { x[1] * y[2] - x[2] * y[1], x[2] * y[0] - x[0] * y[2], x[0] * y[1] - x[1] * y[0] };

        private static double Dot(double[] x, double[] y) => x[0] * y[0] + x[1] * y[1] + x[2] * y[2];

        private static double Norm(double[] x) => Math.Sqrt(Dot(x, x));
    }
}
