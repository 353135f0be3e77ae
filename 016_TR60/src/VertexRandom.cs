using System;

// Moved from TR60DesignerControl.xaml.cs, which stays out of the build; MainControl uses it.
namespace TR60
{
    internal class VertexRandom : MIConvexHull.IVertex
    {
        private static Random R { get; } = new Random();

        /// <summary>
        /// Offsets each coordinate by a random amount in [0, 0.01), so input points that coincide
        /// become distinct with near certainty.
        /// </summary>
        public VertexRandom(System.Windows.Media.Media3D.Point3D point) => Position = new[] { point.X + R.NextDouble() * 0.01, point.Y + R.NextDouble() * 0.01, point.Z + R.NextDouble() * 0.01 };

        public double[] Position { get; }
    }
}
