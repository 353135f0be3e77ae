using System.Collections.Generic;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// The recordings handed to transformer 3D location (the shown one first, then the ones added).
    /// </summary>
    public class TR60DataList
    {
        public List<TR60Data> Items { get; } = new List<TR60Data>();
    }
}
