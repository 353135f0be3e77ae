// Stand-in for HelixToolkit.Wpf.BoxVisual3D: a box of Length (x), Width (y) and Height (z) around Center.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class BoxVisual3D : MeshElement3D
    {
        private Point3D center;
        private double length = 1, width = 1, height = 1;

        public BoxVisual3D() => this.UpdateModel();

        public Point3D Center { get => this.center; set { this.center = value; this.UpdateModel(); } }

        public double Length { get => this.length; set { this.length = value; this.UpdateModel(); } }

        public double Width { get => this.width; set { this.width = value; this.UpdateModel(); } }

        public double Height { get => this.height; set { this.height = value; this.UpdateModel(); } }

        protected override MeshGeometry3D Tessellate()
        {
            var builder = new MeshBuilder();
            // Unlike Helix's BoxVisual3D, this stub has no TopFace or BottomFace settings for
            // leaving out a face.
            builder.AddBox(this.center, this.length, this.width, this.height);
            return builder.ToMesh();
        }
    }
}
