using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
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
            // The hash uses only the distance from the origin, so all points on one sphere share a
            // bucket.
            return obj.ToVector3D().LengthSquared.GetHashCode();
        }
    }
}
