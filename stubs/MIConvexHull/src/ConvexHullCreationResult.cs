// Stand-in for MIConvexHull.ConvexHullCreationResult and ConvexHull<TVertex, TFace>: the hull (null when the points span no volume).
using System.Collections.Generic;

namespace MIConvexHull
{
    public class ConvexHullCreationResult<TVertex, TFace> where TVertex : IVertex
    {
        public ConvexHull<TVertex, TFace> Result { get; set; }
    }
}
