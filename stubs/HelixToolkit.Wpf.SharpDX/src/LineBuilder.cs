// Stand-in for HelixToolkit.Wpf.SharpDX.LineBuilder (not served): collects line segments as positions and indices.
using System.Collections.Generic;
using SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    public class LineBuilder
    {
        public List<Vector3> Positions { get; } = new List<Vector3>();

        public List<int> LineIndices { get; } = new List<int>();

        public void AddLine(Vector3 p0, Vector3 p1)
        {
            this.LineIndices.Add(this.Positions.Count);
            this.Positions.Add(p0);
            this.LineIndices.Add(this.Positions.Count);
            this.Positions.Add(p1);
        }
    }
}
