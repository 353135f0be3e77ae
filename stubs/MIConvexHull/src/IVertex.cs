// Stand-in for MIConvexHull.IVertex: a point given by its coordinates.
namespace MIConvexHull
{
    public interface IVertex
    {
        double[] Position { get; }
    }
}
