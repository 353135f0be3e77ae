// Stand-in for MIConvexHull.DefaultConvexFace: a hull triangle, vertices counter-clockwise seen from outside.
namespace MIConvexHull
{
    public class DefaultConvexFace<TVertex> where TVertex : IVertex
    {
        public TVertex[] Vertices { get; set; }
    }
}
