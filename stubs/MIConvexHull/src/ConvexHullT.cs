// Stand-in for MIConvexHull.ConvexHull<TVertex, TFace>: the hull vertices and faces.
using System.Collections.Generic;

namespace MIConvexHull
{
    public class ConvexHull<TVertex, TFace> where TVertex : IVertex
    {
        public IEnumerable<TVertex> Points { get; set; }

        public IEnumerable<TFace> Faces { get; set; }
    }
}
