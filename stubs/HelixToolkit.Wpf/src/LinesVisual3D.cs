// Stand-in for HelixToolkit.Wpf.LinesVisual3D: one segment per pair of Points. Helix draws them in screen space;
// here each is a thin pipe of Thickness/100 model units, rebuilt when the points change.
using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class LinesVisual3D : ModelVisual3D
    {
        private Point3DCollection points = new Point3DCollection();
        private Color color = Colors.Black;
        private double thickness = 1;

        public LinesVisual3D()
        {
            this.points.Changed += this.OnPointsChanged;
        }

        public Point3DCollection Points
        {
            get => this.points;
            set
            {
                if (!this.points.IsFrozen)
                    this.points.Changed -= this.OnPointsChanged;
                this.points = value;
                if (!this.points.IsFrozen)
                    this.points.Changed += this.OnPointsChanged;
                this.Update();
            }
        }

        public Color Color { get => this.color; set { this.color = value; this.Update(); } }

        public double Thickness { get => this.thickness; set { this.thickness = value; this.Update(); } }

        private void OnPointsChanged(object sender, EventArgs e) => this.Update();

        private void Update()
        {
            var builder = new MeshBuilder();
            for (var i = 0; i + 1 < this.points.Count; i += 2)
                builder.AddPipe(this.points[i], this.points[i + 1], this.thickness / 100);
            this.Content = new GeometryModel3D(builder.ToMesh(), new DiffuseMaterial(new SolidColorBrush(this.color)));
        }
    }
}
