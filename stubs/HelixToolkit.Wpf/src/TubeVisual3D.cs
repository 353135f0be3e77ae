// Stand-in for HelixToolkit.Wpf.TubeVisual3D: a tube of Diameter along the Path points (a pipe per segment).
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class TubeVisual3D : MeshElement3D
    {
        private Point3DCollection path = new Point3DCollection();
        private double diameter = 1;

        public TubeVisual3D() => this.UpdateModel();

        public Point3DCollection Path { get => this.path; set { this.path = value; this.UpdateModel(); } }

        public double Diameter { get => this.diameter; set { this.diameter = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var builder = new MeshBuilder();
            // Each segment becomes a separate capped pipe here; Helix sweeps one continuous tube
            // along the whole path.
            for (var i = 0; i + 1 < this.path.Count; i++)
                builder.AddPipe(this.path[i], this.path[i + 1], this.diameter);
            return builder.ToMesh();
        }
    }
}
