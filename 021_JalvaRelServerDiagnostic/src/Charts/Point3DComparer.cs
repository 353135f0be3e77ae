using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using MIConvexHull;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Wraps a Point3D as the x, y, z array that MIConvexHull reads.
    /// </summary>
    class Vertex : IVertex
    {
        public Vertex(Point3D point)
        {
            Position = new double[] { point.X, point.Y, point.Z };
        }

        public double[] Position { get; set; }
    }

    class Point3DComparer : IEqualityComparer<Point3D>
    {
        bool IEqualityComparer<Point3D>.Equals(Point3D x, Point3D y)
        {
            return (x - y).Length < 1e-9;
        }

        int IEqualityComparer<Point3D>.GetHashCode(Point3D obj)
        {
            // All points share one bucket, as no finer hash stays consistent with the tolerance
            // used by Equals.
            return 0;
        }
    }
}
